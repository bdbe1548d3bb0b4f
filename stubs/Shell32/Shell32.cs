// Stand-in for the Shell32 COM interop assembly, which no package registry serves: the shell automation
// interfaces this program calls, declared as dispatch interfaces, so that on Windows the calls reach the shell
// object by name.
using System.Collections;
using System.Runtime.InteropServices;

namespace Shell32
{
    [ComImport, Guid("D8F015C0-C278-11CE-A49E-444553540000"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IShellDispatch
    {
        Folder NameSpace(object vDir);
    }

    [ComImport, Guid("BBCBDE60-C3FF-11CE-8350-444553540000"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Folder
    {
        FolderItem ParseName(string bName);
    }

    [ComImport, Guid("FAC32C80-CBE4-11CE-8350-444553540000"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface FolderItem
    {
        FolderItemVerbs Verbs();
    }

    [ComImport, Guid("1F8352C0-50B0-11CF-960C-0080C7F4EE85"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface FolderItemVerbs : IEnumerable
    {
    }

    [ComImport, Guid("08EC3E00-50B0-11CF-960C-0080C7F4EE85"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface FolderItemVerb
    {
        string Name { get; }
        void DoIt();
    }
}
