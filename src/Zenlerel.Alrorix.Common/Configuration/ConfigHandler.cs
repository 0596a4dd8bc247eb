using Microsoft.Extensions.Configuration;
using Zenlerel.Alrorix.Common.Configuration.Abstractions;

namespace Zenlerel.Alrorix.Common.Configuration
{
    /// <summary>
    /// Binds RootConfig from the host's configuration once; Get(true) binds it again.
    /// </summary>
    public class ConfigHandler : IConfigHandler<RootConfig>
    {
        private readonly IConfiguration _configuration;
        private RootConfig _config;

        public ConfigHandler(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public RootConfig Get(bool reload = false)
        {
            // The host's sources already follow a changed file; reading again is binding again.
            if (reload || _config == null)
            {
                _config = _configuration.Get<RootConfig>() ?? new RootConfig();
            }

            return _config;
        }
    }
}

namespace Zenlerel.Alrorix.Common.Configuration.Abstractions
{
    public interface IConfigHandler<T>
    {
        T Get(bool reload = false);
    }
}

namespace Zenlerel.Alrorix.Common.Configuration.Constants
{
    public static class ConfigurationConstants
    {
        public enum ReaderStatus
        {
            New,
            Existing,
            Deleted
        }
    }
}
