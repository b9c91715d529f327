using System.Reflection;

namespace AlveZa
{
    /// <summary>Calls a method or reads a property of a script object by its name.</summary>
    internal static class ScriptInvoker
    {
        internal static object Invoke(object target, string memberName)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var type = target.GetType();
            var property = type.GetProperty(memberName, flags);
            if (property != null)
                return property.GetValue(target, null);
            return type.InvokeMember(memberName, flags | BindingFlags.InvokeMethod, null, target, null);
        }
    }
}
