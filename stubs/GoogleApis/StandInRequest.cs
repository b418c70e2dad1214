// Stand-in: the base of the requests of the Calendar v3 and Tasks v1 client stand-ins in this folder,
// built on the served Google.Apis. It registers each [RequestParameter] property of a request, so that
// Execute and BatchRequest send the same REST path, method, query and body as the real libraries.
using Google.Apis.Discovery;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Requests
{
    public abstract class StandInRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        readonly string _httpMethod;
        readonly string _restPath;
        readonly object _body;

        protected StandInRequest(IClientService service, string httpMethod, string restPath, object body = null)
            : base(service)
        {
            _httpMethod = httpMethod;
            _restPath = restPath;
            _body = body;
            InitParameters();
        }

        public override string MethodName => GetType().Name;
        public override string RestPath => _restPath;
        public override string HttpMethod => _httpMethod;

        protected override object GetBody() => _body;

        protected override void InitParameters()
        {
            base.InitParameters();
            foreach (var property in GetType().GetProperties())
            {
                var attribute = Utilities.GetCustomAttribute<RequestParameterAttribute>(property);
                if (attribute != null)
                    RequestParameters.Add(attribute.Name, new Parameter
                    {
                        Name = attribute.Name,
                        IsRequired = attribute.Type == RequestParameterType.Path,
                        ParameterType = attribute.Type == RequestParameterType.Path ? "path" : "query"
                    });
            }
        }
    }
}
