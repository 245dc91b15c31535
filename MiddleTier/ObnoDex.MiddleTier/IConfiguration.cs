/*
 * Exposes the configured data application identifier as a read-only setting.
 */
namespace ObnoDex.MiddleTier
{
    public interface IConfiguration
    {
        string DataApplicationId { get; }
    }
}
