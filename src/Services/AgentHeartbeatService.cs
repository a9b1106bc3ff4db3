namespace lorneZa.Services
{
    /// <summary>
    /// Logs a line once a minute while the agent runs, so the log shows that it is alive.
    /// </summary>
    public class AgentHeartbeatService : BackgroundService
    {
        private readonly ILogger<AgentHeartbeatService> _logger;

        public AgentHeartbeatService(ILogger<AgentHeartbeatService> logger)
        {
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                while (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogInformation("pelvaRia Agent is alive.");
                    await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
                }
            }
            catch (OperationCanceledException)
            {
                // The host is stopping.
            }
        }
    }
}
