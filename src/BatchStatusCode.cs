namespace GoogleLib.Service
{
    /// <summary>
    /// Outcome of one request in a batch: the HTTP status code of its reply.
    /// </summary>
    public enum BatchStatusCode
    {
        OK = 200,
        NO_CONTENT = 204,
        BAD_REQUEST = 400,
        UNAUTHORIZED = 401,
        FORBIDDEN = 403,
        NOT_FOUND = 404,
        CONFLICT = 409,
        GONE = 410,
        PRECONDITION_FAILED = 412,
        INTERNAL_SERVER_ERROR = 500,
        SERVICE_UNAVAILABLE = 503
    }
}
