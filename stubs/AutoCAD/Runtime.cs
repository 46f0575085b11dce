// Stand-in for the CAD host's runtime API (not the real product): command and extension
// attributes, the extension interface and the host's exception type.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Transparent = 1,
        UsePickSet = 2,
        Redraw = 4,
        Session = 0x200000
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }

        public CommandMethodAttribute(string globalName, CommandFlags flags)
        {
            GlobalName = globalName;
            Flags = flags;
        }

        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ExtensionApplicationAttribute : Attribute
    {
        public ExtensionApplicationAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    /// <summary>
    /// Only a few statuses, numbered in declaration order; AutoCAD's ErrorStatus has many more with
    /// other numeric values, so compare members, not numbers.
    /// </summary>
    public enum ErrorStatus
    {
        OK = 0,
        KeyNotFound,
        InvalidInput,
        WasErased,
        DuplicateKey,
        DuplicateRecordName,
        NotApplicable,
        InvalidLayout,
        NullObjectId,
        WrongObjectType,
        FileNotFound,
        InvalidExtents
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : this(status, status.ToString()) { }

        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }

        public ErrorStatus ErrorStatus { get; }
    }
}
