/*
 * Checks that `Factory.Resolve` puts a positional argument into the matching constructor slot and
 * resolves the other parameters from the Autofac container. Key 1 gives "camera 1" to `Picker`'s
 * second parameter, while the `IFactory` in slot 0 comes from the container.
 */
using System.Collections.Generic;
using Autofac;
using Xunit;

namespace Camera.UI.Tests
{
    public class FactoryTests
    {
        private sealed class Picker
        {
            public Picker(IFactory factory, string source)
            {
                Factory = factory;
                Source = source;
            }

            public IFactory Factory { get; }

            public string Source { get; }
        }

        [Fact]
        public void PositionalArgumentsReachTheirConstructorSlotAndTheRestComesFromTheContainer()
        {
            var builder = new ContainerBuilder();
            // A single instance, so the factory injected into `Picker` is the same object the test
            // resolved.
            builder.RegisterType<Factory>().As<IFactory>().SingleInstance();
            builder.RegisterType<Picker>().InstancePerDependency();
            var factory = builder.Build().Resolve<IFactory>();

            // Keys are zero-based constructor positions: 1 is the string parameter, after the
            // factory at 0.
            var picker = factory.Resolve<Picker>(new KeyValuePair<int, object>(1, "camera 1"));

            Assert.Equal("camera 1", picker.Source);
            Assert.Same(factory, picker.Factory);
        }
    }
}
