/*
 * Claim and Release work as a pair. Repeated Claims keep the setting remembered by the first one,
 * so Release restores what the layer had before any claim. A Release without a Claim does nothing.
 */
using GameCore.HotUpdate;
using GameCore.Scripts;
using GameCore.HotUpdate.ReduxUI;

namespace FieldGuide.Adapters;

// While the Field Guide takes typing, the game's web UI layer must take the
// keyboard and the IME guard must be on. Claim turns both on and remembers the
// layer's own keyboard setting; Release puts that setting back and turns the
// guard off, so the game's own behaviour is only changed while this mod uses it.
internal sealed class WebKeyboard
{
    // null: not claimed. Otherwise what the layer's keyboard returns to afterwards.
    private bool? _wasEnabled;

    // Whether the keyboard is claimed and not yet released.
    public bool IsClaimed { get { return _wasEnabled.HasValue; } }

    public void Claim()
    {
        var layer = GameSingleton.Existing<ReduxUISystem>()?.GetWebUILayer();
        // Without a web UI layer, Claim changes nothing and IsClaimed stays false.
        if (layer is null) return;
        if (_wasEnabled == null) _wasEnabled = layer.IsKeyboardEnabled;
        layer.SetKeyboardEnabled(true);
        ImeGuard.SetEnabled(true);
    }

    public void Release()
    {
        if (_wasEnabled is not bool was) return;
        _wasEnabled = null;
        // If the layer is gone by now, its setting cannot be restored, but the claim is still
        // cleared and the guard turned off.
        GameSingleton.Existing<ReduxUISystem>()?.GetWebUILayer()?.SetKeyboardEnabled(was);
        ImeGuard.SetEnabled(false);
    }
}
