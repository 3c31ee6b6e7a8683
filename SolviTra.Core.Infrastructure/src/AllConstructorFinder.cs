/*
 * Hands Autofac's reflection activator the constructors that GetDeclaredConstructors returns for a
 * type, caching each type's array in a static concurrent dictionary shared by all instances.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Autofac;
using Autofac.Core.Activators.Reflection;

namespace SolviTra.Core.Infrastructure;

public class AllConstructorFinder : IConstructorFinder
{
    static ConcurrentDictionary<Type, ConstructorInfo[]> ConstructorCache { get; } = new();

    public ConstructorInfo[] FindConstructors(Type targetType)
    {
        var ctorInfos = ConstructorCache.GetOrAdd(targetType, t => t.GetDeclaredConstructors());
        // An empty array is cached as well, so such a type throws on each lookup.
        if (ctorInfos.Length == 0)
            throw new NoConstructorsFoundException(targetType, this);
        return ctorInfos;
    }
}
