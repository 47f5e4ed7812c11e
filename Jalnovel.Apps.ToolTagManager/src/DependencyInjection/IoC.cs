/*
 * Each call builds a new StructureMap container from DefaultRegistry, so singletons are per
 * container.
 */
using StructureMap;

namespace Jalnovel.Apps.ToolTagManager.DependencyInjection
{
    public static class IoC
    {
        public static IContainer Initialize()
        {
            return new Container(c =>
            {
                c.AddRegistry<DefaultRegistry>();
            });
        }
    }
}
