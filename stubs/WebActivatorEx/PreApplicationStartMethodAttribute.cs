// Replaces WebActivatorEx.PreApplicationStartMethodAttribute (package WebActivatorEx), which names
// a method that IIS hosting runs at start; self-hosting never runs it.
using System;

namespace WebActivatorEx
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class PreApplicationStartMethodAttribute : Attribute
    {
        public PreApplicationStartMethodAttribute(Type type, string methodName)
        {
        }
    }
}
