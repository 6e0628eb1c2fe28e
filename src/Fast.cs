using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Meldador
{
    /// <summary>
    /// Cheap replacements for FieldInfo.GetValue / SetValue, built as
    /// DynamicMethod IL delegates. Static-type mismatches fall back to
    /// reflection so a field that changes base class in an update never breaks.
    /// </summary>
    internal static class Fast
    {
        public static Func<T, F> Getter<T, F>(FieldInfo f)
        {
            if (f == null) return null;
            // Reflection is used when F cannot hold the field's type, when one side is a value
            // type and the other is not, or when T and the declaring type are unrelated. In those
            // cases a value that is not an F reads as default(F).
            if (!typeof(F).IsAssignableFrom(f.FieldType) ||
                f.FieldType.IsValueType != typeof(F).IsValueType ||
                (!f.DeclaringType.IsAssignableFrom(typeof(T)) && !typeof(T).IsAssignableFrom(f.DeclaringType)))
                return (T o) => { var v = f.GetValue(o); return v is F ? (F)v : default(F); };
            try
            {
                // The last argument skips visibility checks, so private fields can be read.
                var method = new DynamicMethod("LanremexGet_" + f.Name, typeof(F), new[] { typeof(T) }, typeof(Fast).Module, true);
                var il = method.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                // The cast is needed when T is a base of the declaring type. An object of another
                // type throws InvalidCastException here.
                if (f.DeclaringType != typeof(T)) il.Emit(OpCodes.Castclass, f.DeclaringType);
                il.Emit(OpCodes.Ldfld, f);
                il.Emit(OpCodes.Ret);
                return (Func<T, F>)method.CreateDelegate(typeof(Func<T, F>));
            }
            catch
            {
                // If emitting fails, this fallback casts directly, so a value that is not an F
                // throws instead of yielding default(F).
                return (T o) => (F)f.GetValue(o);
            }
        }

        public static Action<T, F> Setter<T, F>(FieldInfo f)
        {
            if (f == null) return null;
            // The check runs in the opposite direction to Getter, because the field must accept an
            // F.
            if (!f.FieldType.IsAssignableFrom(typeof(F)) ||
                f.FieldType.IsValueType != typeof(F).IsValueType ||
                (!f.DeclaringType.IsAssignableFrom(typeof(T)) && !typeof(T).IsAssignableFrom(f.DeclaringType)))
                return (T o, F v) => f.SetValue(o, v);
            try
            {
                var method = new DynamicMethod("LanremexSet_" + f.Name, null, new[] { typeof(T), typeof(F) }, typeof(Fast).Module, true);
                var il = method.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                if (f.DeclaringType != typeof(T)) il.Emit(OpCodes.Castclass, f.DeclaringType);
                il.Emit(OpCodes.Ldarg_1);
                il.Emit(OpCodes.Stfld, f);
                il.Emit(OpCodes.Ret);
                return (Action<T, F>)method.CreateDelegate(typeof(Action<T, F>));
            }
            catch
            {
                return (T o, F v) => f.SetValue(o, v);
            }
        }

        // Null when the method is missing or not instance-compatible, so the
        // caller's reflection fallback doesn't pay a failed open delegate bind
        // on every call.
        public static D Method<D>(MethodInfo m) where D : class
        {
            if (m == null) return null;
            // Passing false returns null on a signature mismatch instead of throwing; the catch
            // covers the remaining argument errors.
            try { return Delegate.CreateDelegate(typeof(D), m, false) as D; }
            catch { return null; }
        }
    }
}
