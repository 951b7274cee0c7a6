/*
 * Tests `CommandLineArgumentsProcessor` with a real Autofac-built `Factory` and
 * `PortReservationService`, plus settings that return defaults. All of this runs inside a
 * temporary working folder whose port reservations file starts out empty. `/RESET` must report the
 * arguments as processed and delete that file. An empty or unknown command line must report them
 * as not processed and leave the file. The folder fields are set by initializers, and `Dispose`
 * restores the previous folder and deletes the temporary one.
 */
using System;
using System.IO;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using Autofac;
using Camera.Common;
using Xunit;

namespace Camera.UI.Tests
{
    public class CommandLineArgumentsTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the folder in
        /// effect before the constructor replaces it.
        /// </summary>
        private readonly string previousWorkingFolder = Camera.Common.Extensions.WorkingFolder;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "CameraUITests-" + Guid.NewGuid().ToString("N"));
        private readonly IFactory factory;

        public CommandLineArgumentsTests()
        {
            Directory.CreateDirectory(folder);
            Camera.Common.Extensions.WorkingFolder = folder;
            // An empty reservations element gives the service a valid file to load, and its
            // existence is the state the tests check.
            File.WriteAllText(Path.Combine(folder, Constants.PortReservationsFileName), "<PortReservations />");

            var builder = new ContainerBuilder();
            builder.RegisterType<Factory>().As<IFactory>();
            builder.RegisterType<PortReservationService>().As<IPortReservationService>();
            // The transparent proxy implements `ICameraSettings`, so every settings call lands in
            // `DefaultsProxy.Invoke`.
            builder.RegisterInstance((ICameraSettings)new DefaultsProxy().GetTransparentProxy());
            factory = builder.Build().Resolve<IFactory>();
        }

        [Fact]
        public void ResetEndsTheProgramWithTheReservedPortsForgotten()
        {
            bool processed;
            CommandLineArgumentsProcessor.ProcessCommandLineArg(factory, new[] { "/RESET" }, out processed);

            Assert.True(processed);
            Assert.False(File.Exists(Path.Combine(folder, Constants.PortReservationsFileName)));
        }

        [Theory]
        [InlineData("")]
        [InlineData("/unknown")]
        public void WithoutAKnownActionTheProgramStartsAndKeepsItsState(string commandLine)
        {
            bool processed;
            // `RemoveEmptyEntries` turns "" into an empty argument array and "/unknown" into one
            // element.
            CommandLineArgumentsProcessor.ProcessCommandLineArg(factory, commandLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries), out processed);

            Assert.False(processed);
            Assert.True(File.Exists(Path.Combine(folder, Constants.PortReservationsFileName)));
        }

        public void Dispose()
        {
            Camera.Common.Extensions.WorkingFolder = previousWorkingFolder;
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Settings that are not the program's own (Settings1 needs the WPF theme): every member
        /// returns its type's default.
        /// </summary>
        private sealed class DefaultsProxy : RealProxy
        {
            public DefaultsProxy()
                : base(typeof(ICameraSettings))
            {
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var returnType = ((System.Reflection.MethodInfo)call.MethodBase).ReturnType;
                // Value types get their default instance, so `MaxMediaSources` reads 0 and the
                // flags read false; strings, lists and void calls get null.
                var value = returnType.IsValueType && returnType != typeof(void) ? Activator.CreateInstance(returnType) : null;
                // No out arguments are returned, hence null and 0.
                return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
