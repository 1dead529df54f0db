namespace RensaZa.Database;

using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;

[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
[DebuggerNonUserCode]
internal class TicketDbScripts
{
    private static ResourceManager resourceMan;

    private static CultureInfo resourceCulture;

    internal TicketDbScripts()
    {
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static ResourceManager ResourceManager
    {
        get
        {
            if (resourceMan == null) resourceMan = new ResourceManager(typeof(TicketDbScripts).FullName, typeof(TicketDbScripts).Assembly);
            return resourceMan;
        }
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static CultureInfo Culture { get => resourceCulture; set => resourceCulture = value; }
}
