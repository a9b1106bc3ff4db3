using Grpc.Core;
using Grpc.Core.Interceptors;
using lorneZa.Services.Configuration;

namespace lorneZa.Services.Auth
{
    public class ThumbprintAuthInterceptor : Interceptor
    {
        /// <summary>
        /// Only unary calls are checked. Streaming handlers are not overridden and pass through.
        /// </summary>
        public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(
            TRequest request,
            ServerCallContext context,
            UnaryServerMethod<TRequest, TResponse> continuation)
        {
            ValidateThumbprint(request);
            return await continuation(request, context);
        }

        /// <summary>
        /// A request type with no public Thumbprint property skips the check and is let through.
        /// </summary>
        private static void ValidateThumbprint<TRequest>(TRequest request)
        {
            var property = typeof(TRequest).GetProperty("Thumbprint");
            if (property == null)
                return;

            var thumbprint = property.GetValue(request) as string;
            // The config file is read again on every call, so a changed appsettings.json takes
            // effect on the next request.
            var expected = AgentConfigurationService.GetServerCertificateThumbprint();

            // Case is ignored, so upper- and lower-case hex forms of one thumbprint both pass.
            if (string.IsNullOrEmpty(thumbprint) || 
                !thumbprint.Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                throw new RpcException(new Status(
                    StatusCode.Unauthenticated,
                    "Invalid server certificate thumbprint provided. Connection request denied."));
            }
        }
    }
}
