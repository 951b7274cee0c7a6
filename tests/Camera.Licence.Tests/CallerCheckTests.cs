/*
 * Emits a dynamic assembly whose one static method calls
 * LicenseManager.Instance.ValidateActivatedLicenseFile with a file name and false, discards the
 * result and returns. It then invokes that method by reflection to show that the call is refused
 * because of where it comes from.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Security;
using Camera.Common;
using Xunit;

namespace Camera.Licence.Tests
{
    public class CallerCheckTests
    {
        [Fact]
        public void AssemblyWithoutTheProjectKeyIsRefused()
        {
            // An assembly made here is not strong-named: its call into the licence client must be
            // refused by the caller check before anything is read.
            var name = new AssemblyName("Unsigned.Caller");
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Run);
            var type = assembly.DefineDynamicModule(name.Name).DefineType("Caller", TypeAttributes.Public);
            var il = type.DefineMethod("Call", MethodAttributes.Public | MethodAttributes.Static, typeof(void), Type.EmptyTypes).GetILGenerator();
            // The IL matches the C# call: it loads the singleton, pushes the file name and false,
            // then uses callvirt on the method and pops its result.
            il.Emit(OpCodes.Call, typeof(LicenseManager).GetProperty(nameof(LicenseManager.Instance)).GetGetMethod());
            il.Emit(OpCodes.Ldstr, "missing.lic");
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Callvirt, typeof(LicenseManager).GetMethod(nameof(LicenseManager.ValidateActivatedLicenseFile)));
            il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ret);
            var call = type.CreateType().GetMethod("Call");

            // Invoke wraps any exception the called method throws in TargetInvocationException, so
            // the SecurityException is checked as the inner exception.
            var ex = Assert.Throws<TargetInvocationException>(() => call.Invoke(null, null));
            Assert.IsType<SecurityException>(ex.InnerException);
        }
    }
}
