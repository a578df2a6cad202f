/*
 * Builds run-time subclasses whose methods marked with MultiMethodAttribute first try a non-public
 * overload that fits the arguments' runtime types, then fall back to the marked method.
 * CreateInstance reuses a proxy already in the module or has GetProxy emit one.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace MultiMethods {
    public class MultiMethodAttribute : Attribute {}

    public class Activator {
        static AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Proxies"), AssemblyBuilderAccess.RunAndSave);
        static ModuleBuilder module = assembly.DefineDynamicModule("Proxies", "Proxies.dll");

        public static Type GetProxy(Type type) {
            // The proxy reuses the base type's full name, which CreateInstance looks up so the
            // same name is not defined twice.
            TypeBuilder tb = module.DefineType(type.FullName, TypeAttributes.Public, type);
            foreach (MethodInfo m in type.GetMethods()) {
                if (!m.IsDefined(typeof(MultiMethodAttribute), false))
                    continue;
                Type[] types = Array.ConvertAll(m.GetParameters(), p => p.ParameterType);
                MethodBuilder mb = tb.DefineMethod(m.Name, MethodAttributes.Public | MethodAttributes.Virtual, m.ReturnType, types);
                ILGenerator il = mb.GetILGenerator();
                Label done = il.DefineLabel();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldstr, m.Name);
                // Packs the arguments into an object array, where IL argument i + 1 fills slot i
                // because argument 0 is this.
                il.Emit(OpCodes.Ldc_I4, types.Length);
                il.Emit(OpCodes.Newarr, typeof(object));
                for (int i = 0; i < types.Length; i++) {
                    il.Emit(OpCodes.Dup);
                    il.Emit(OpCodes.Ldc_I4, i);
                    il.Emit(OpCodes.Ldarg, i + 1);
                    il.Emit(OpCodes.Box, types[i]);
                    il.Emit(OpCodes.Stelem_Ref);
                }
                il.Emit(OpCodes.Call, typeof(Activator).GetMethod("Dispatch"));
                // On false, Jmp hands the current arguments to the marked base method, and the
                // stack is empty here as Jmp requires.
                il.Emit(OpCodes.Brtrue, done);
                il.Emit(OpCodes.Jmp, m);
                il.MarkLabel(done);
                il.Emit(OpCodes.Ret);
            }
            return tb.CreateType();
        }

        // Runs the non-public overload that best fits the arguments; false when none fits or none is best.
        public static bool Dispatch(object target, string name, object[] args) {
            try {
                // The default binder picks the overload by the runtime types in args, so a call
                // with a Circle and a Square can reach a private overload taking exactly those
                // types.
                target.GetType().InvokeMember(name, BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.NonPublic, null, target, args);
                return true;
            } catch (SystemException) {
                return false;
            }
        }

        public static void SaveModule() {
            // This works because the assembly was defined with RunAndSave.
            assembly.Save("Proxies.dll");
        }

        public static object CreateInstance(Type type) {
            return System.Activator.CreateInstance(module.GetType(type.FullName) ?? GetProxy(type));
        }
    }
}
