// Stand-in for MonoMod.Utils' extension methods: the few the plug-in calls on Cecil and reflection.
using System;
using System.Linq;
using System.Reflection;
using Mono.Cecil;

namespace MonoMod.Utils
{
    public static class Extensions
    {
        public static bool Is(this TypeReference type, Type other) => type != null && other != null && Name(type) == Name(other);

        public static TypeDefinition SafeResolve(this TypeReference type)
        {
            try
            {
                return type.Resolve();
            }
            catch
            {
                return null;
            }
        }

        public static FieldDefinition FindField(this TypeDefinition type, string name) => type.Fields.FirstOrDefault(f => f.Name == name);

        public static T CreateDelegate<T>(this MethodBase method) where T : Delegate => (T)((MethodInfo)method).CreateDelegate(typeof(T));

        // One spelling for both sides: Cecil's `/` for nested types, generic arguments in <a,b>, and
        // generic parameters by position (!0 of the type, !!0 of the method), as signatures hold them.
        static string Name(TypeReference type) => type switch
        {
            GenericParameter p => (p.Type == GenericParameterType.Method ? "!!" : "!") + p.Position,
            GenericInstanceType g => Name(g.ElementType) + "<" + string.Join(",", g.GenericArguments.Select(Name)) + ">",
            ArrayType a => Name(a.ElementType) + "[" + new string(',', a.Rank - 1) + "]",
            ByReferenceType r => Name(r.ElementType) + "&",
            PointerType p => Name(p.ElementType) + "*",
            TypeSpecification s => Name(s.ElementType),
            _ => type.DeclaringType != null ? Name(type.DeclaringType) + "/" + type.Name
                : string.IsNullOrEmpty(type.Namespace) ? type.Name : type.Namespace + "." + type.Name
        };

        static string Name(Type type) =>
            type.IsGenericParameter ? (type.DeclaringMethod != null ? "!!" : "!") + type.GenericParameterPosition
            : type.IsArray ? Name(type.GetElementType()) + "[" + new string(',', type.GetArrayRank() - 1) + "]"
            : type.IsByRef ? Name(type.GetElementType()) + "&"
            : type.IsPointer ? Name(type.GetElementType()) + "*"
            : type.IsGenericType && !type.IsGenericTypeDefinition
                ? Name(type.GetGenericTypeDefinition()) + "<" + string.Join(",", type.GetGenericArguments().Select(Name)) + ">"
            : type.IsNested ? Name(type.DeclaringType) + "/" + type.Name
            : string.IsNullOrEmpty(type.Namespace) ? type.Name : type.Namespace + "." + type.Name;
    }
}
