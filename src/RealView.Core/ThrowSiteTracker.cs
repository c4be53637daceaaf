namespace RealView.Core;

/// <summary>
/// Reads where an exception came from out of its stack trace text, in either form the game
/// writes: "  at Name.Space.Type.Method (args) [0x0] in ..." or Unity's "Name.Space.Type:Method (args)".
/// </summary>
public static class ThrowSiteTracker
{
    // The methods Unity calls on a script by itself, each frame or on an event.
    private static readonly HashSet<string> Messages = new(StringComparer.Ordinal)
    {
        "Update", "LateUpdate", "FixedUpdate", "Start", "Awake", "OnEnable", "OnDisable", "OnDestroy",
        "OnGUI", "OnValidate", "OnBecameVisible", "OnBecameInvisible", "OnAnimatorMove", "OnAnimatorIK",
        "OnRenderObject", "OnWillRenderObject", "OnPreRender", "OnPostRender", "OnPreCull",
        "OnApplicationFocus", "OnApplicationPause", "OnApplicationQuit", "OnJointBreak",
        "OnParticleCollision", "OnTransformParentChanged", "OnTransformChildrenChanged",
    };

    /// <summary>The first frame as Type.Method, or null when there is none.</summary>
    public static string? ParseTopFrame(string? stack)
    {
        foreach (var (type, method) in Frames(stack))
            return type + "." + method;
        return null;
    }

    /// <summary>The first frame that is a Unity message method (Update, OnTriggerEnter, ...), or null.</summary>
    public static string? ParseMessageFrame(string? stack)
    {
        foreach (var (type, method) in Frames(stack))
        {
            if (Messages.Contains(method)
                || method.StartsWith("OnTrigger", StringComparison.Ordinal)
                || method.StartsWith("OnCollision", StringComparison.Ordinal))
                return type + "." + method;
        }
        return null;
    }

    private static IEnumerable<(string Type, string Method)> Frames(string? stack)
    {
        if (string.IsNullOrEmpty(stack)) yield break;
        foreach (var raw in stack.Split('\n'))
        {
            if (TryFrame(raw, out var type, out var method))
                yield return (type, method);
        }
    }

    private static bool TryFrame(string line, out string type, out string method)
    {
        type = method = "";
        var text = line.Trim();
        if (text.StartsWith("at ", StringComparison.Ordinal)) text = text.Substring(3).TrimStart();
        int paren = text.IndexOf('(');
        if (paren <= 0) return false;
        var name = text.Substring(0, paren).TrimEnd();
        if (name.Length == 0 || name.Contains(' ')) return false;

        int split = name.LastIndexOf(':');
        if (split < 0) split = name.LastIndexOf('.');
        if (split > 0 && name[split - 1] == '.') split--; // constructors: Type..ctor
        if (split <= 0 || split == name.Length - 1) return false;

        var qualified = name.Substring(0, split);
        method = name.Substring(split + 1);
        type = qualified.Substring(qualified.LastIndexOf('.') + 1);
        return type.Length > 0;
    }
}
