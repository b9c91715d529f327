using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
[DebuggerNonUserCode]
internal sealed class Resources2
{
    private static ResourceManager resourceMan;
    private static CultureInfo resourceCulture;

    internal static ResourceManager ResourceManager
    {
        get
        {
            if (resourceMan == null)
            {
                resourceMan = new ResourceManager(StringTable.Get(1812831256), typeof(Resources2).Assembly);
            }
            return resourceMan;
        }
    }

    internal static CultureInfo Culture
    {
        get { return resourceCulture; }
        set { resourceCulture = value; }
    }

    internal static string LocalizedString01
    {
        get { return ResourceManager.GetString(StringTable.Get(1812805882), resourceCulture); }
    }

    internal static string LocalizedString02
    {
        get { return ResourceManager.GetString(StringTable.Get(1812830272), resourceCulture); }
    }

    internal static string LocalizedString03
    {
        get { return ResourceManager.GetString(StringTable.Get(1812805681), resourceCulture); }
    }

    internal static string LocalizedString04
    {
        get { return ResourceManager.GetString(StringTable.Get(1812805703), resourceCulture); }
    }

    internal static string LocalizedString05
    {
        get { return ResourceManager.GetString(StringTable.Get(1812831237), resourceCulture); }
    }

    internal static string LocalizedString06
    {
        get { return ResourceManager.GetString(StringTable.Get(1812831284), resourceCulture); }
    }

    internal static string LocalizedString07
    {
        get { return ResourceManager.GetString(StringTable.Get(1812805639), resourceCulture); }
    }

    internal static string LocalizedString08
    {
        get { return ResourceManager.GetString(StringTable.Get(1812831279), resourceCulture); }
    }

    internal static string LocalizedString09
    {
        get { return ResourceManager.GetString(StringTable.Get(1812831118), resourceCulture); }
    }

    internal static string LocalizedString10
    {
        get { return ResourceManager.GetString(StringTable.Get(1812831305), resourceCulture); }
    }

    internal static string LocalizedString11
    {
        get { return ResourceManager.GetString(StringTable.Get(1812805654), resourceCulture); }
    }

    internal static string LocalizedString12
    {
        get { return ResourceManager.GetString(StringTable.Get(1812805667), resourceCulture); }
    }

    internal static string LocalizedString13
    {
        get { return ResourceManager.GetString(StringTable.Get(1812805866), resourceCulture); }
    }

    internal static string LocalizedString14
    {
        get { return ResourceManager.GetString(StringTable.Get(1812831354), resourceCulture); }
    }

    internal static string LocalizedString15
    {
        get { return ResourceManager.GetString(StringTable.Get(1812805715), resourceCulture); }
    }
}
