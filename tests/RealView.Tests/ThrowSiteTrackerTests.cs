/*
 * Checks how the tracker pulls short Type.Method names out of stack traces in both the "at ..."
 * form and Unity's "Type:Method" form.
 */
using RealView.Core;
using Xunit;

namespace RealView.Tests;

public class ThrowSiteTrackerTests
{
    [Fact]
    public void ReadsTheTopFrameAndTheFirstUnityMessage_InBothTraceForms()
    {
        const string il2cpp = "  at Il2CppSLZ.Props.Weapons.Gun.Fire () [0x00000] in <abc>:0\n"
                            + "  at Il2CppSLZ.Props.Weapons.Gun.Update () [0x00000] in <abc>:0\n";
        // The top frame is the first line, cut down to its last type and method.
        Assert.Equal("Gun.Fire", ThrowSiteTracker.ParseTopFrame(il2cpp));
        Assert.Equal("Gun.Update", ThrowSiteTracker.ParseMessageFrame(il2cpp));

        const string unity = "UnityEngine.Debug:LogError (object)\n"
                           + "MyMod.Trap:Arm (int)\n"
                           + "MyMod.Trap:OnTriggerEnter (UnityEngine.Collider) (at Assets/Trap.cs:12)\n";
        Assert.Equal("Debug.LogError", ThrowSiteTracker.ParseTopFrame(unity));
        // Here the message frame is the third line, not the first or the second.
        Assert.Equal("Trap.OnTriggerEnter", ThrowSiteTracker.ParseMessageFrame(unity));
    }

    [Fact]
    public void NoFrame_IsNull()
    {
        // A trace with a single frame gives no message frame, and text with no frame at all gives
        // no top frame.
        Assert.Null(ThrowSiteTracker.ParseMessageFrame("  at A.Helper.Compute () [0x0] in <x>:0"));
        Assert.Null(ThrowSiteTracker.ParseTopFrame("NullReferenceException: Object reference not set"));
        Assert.Null(ThrowSiteTracker.ParseTopFrame(null));
    }
}
