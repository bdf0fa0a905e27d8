using System;
namespace A
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    class AssemblyInfoAttribute : Attribute
    {
        public AssemblyInfoAttribute(String str) { }
    }
}
