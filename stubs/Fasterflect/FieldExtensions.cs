//  Replacement for Fasterflect (not served by NuGet here): the one member the mod calls, handed on to HarmonyLib.
using HarmonyLib;

namespace Fasterflect
{
    public static class FieldExtensions
    {
        //  the value of an instance field of any visibility
        public static object GetFieldValue(this object obj, string name) => Traverse.Create(obj).Field(name).GetValue();
    }
}
