/*
 * Holds a configuration passed at construction; its setter is internal, so only this assembly can
 * replace it.
 */
namespace ZALVIRIO.Core;

using ZALVIRIO.Core.Configuration;

public abstract class Configurable : BasePropertyChanged
{
    public IConfiguration Configuration { get; internal set; }

    public Configurable(IConfiguration configuration)
    {
        Configuration = configuration;
    }
}
