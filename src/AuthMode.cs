namespace GoogleLib.Service
{
    /// <summary>
    /// Where the user signs in: in the library's own embedded-browser window, or in the user's browser.
    /// </summary>
    public enum AuthMode
    {
        InternetExplorer,
        Native
    }
}
