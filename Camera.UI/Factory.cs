using System.Collections.Generic;
using System.Linq;
using Autofac;
using Autofac.Core;

namespace Camera.UI
{
    /// <summary>
    /// <see cref="IFactory"/> over the Autofac container (the lifetime scope it is resolved from).
    /// </summary>
    internal class Factory : IFactory
    {
        private readonly ILifetimeScope scope;

        public Factory(ILifetimeScope scope)
        {
            this.scope = scope;
        }

        public T Resolve<T>(params KeyValuePair<int, object>[] parameters)
        {
            if (parameters == null || parameters.Length == 0)
                return scope.Resolve<T>();
            return scope.Resolve<T>(parameters.Select(item => (Parameter)new PositionalParameter(item.Key, item.Value)));
        }
    }
}
