/*
 * A menu window that doesn't open at start or select on open, and isn't closed by pausing or UI
 * cancel.
 */
namespace EmotePersonalityOverhaul;

internal sealed class PassportWindow : MenuWindow
{
    public override bool openOnStart => false;
    public override bool selectOnOpen => false;
    public override bool closeOnPause => false;
    public override bool closeOnUICancel => false;
}
