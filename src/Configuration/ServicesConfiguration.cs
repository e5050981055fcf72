/*
 * Reads typed values from the services configuration JSON files; an absent key gives the default.
 */
using Microsoft.Extensions.Configuration;

namespace Unity.Licensing.Client.Configuration;

public interface IServicesConfiguration
{
    T GetConfigurationOrDefault<T>(string key, T defaultValue);
}

public class ServicesConfiguration : IServicesConfiguration
{
    private IConfiguration m_Configuration;

    /// <summary>
    /// With this constructor the configuration stays null until Initialize runs, so
    /// GetConfigurationOrDefault must not be called before that.
    /// </summary>
    public ServicesConfiguration()
    {
    }

    public ServicesConfiguration(IConfiguration configuration)
    {
        m_Configuration = configuration;
    }

    public void Initialize()
    {
        m_Configuration = new ConfigurationBuilder().BuildClientConfiguration().Build();
    }

    public T GetConfigurationOrDefault<T>(string key, T defaultValue)
    {
        var section = m_Configuration.GetSection(key);
        // Exists is true for a key with a value or child keys, so a section such as clientContext
        // binds as a dictionary; an absent key returns defaultValue unchanged.
        return section.Exists() ? section.Get<T>() : defaultValue;
    }
}
