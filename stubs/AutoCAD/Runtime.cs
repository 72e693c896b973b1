// Stand-in for AutoCAD (not Autodesk's code): the runtime types this project calls, written from its calls.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    public enum ErrorStatus { OK = 0, InvalidInput, NullObjectId, KeyNotFound }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    // The user's registry, handed on to the machine's own (Mono keeps it under ~/.mono/registry).
    public static class Registry
    {
        public static Microsoft.Win32.RegistryKey CurrentUser => Microsoft.Win32.Registry.CurrentUser;
    }
}

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195 }

    public sealed class Color
    {
        private Color(ColorMethod method, short index) { ColorMethod = method; ColorIndex = index; }
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public static Color FromColorIndex(ColorMethod method, short index) => new Color(method, index);
        public override string ToString() => ColorIndex.ToString();
    }
}
