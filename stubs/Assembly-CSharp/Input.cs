// Stand-in for the game's input classes: InputKey, InputModes and InputManager, which counts its
// hold on the controls down each frame.
using System.Collections.Generic;

public enum InputKey { Back }

public enum InputModes { Keyboard, Controller }

public partial class InputManager : UnityEngine.MonoBehaviour
{
    public static InputManager instance;
    public InputModes inputMode;
    // True while a chat or other text field takes the keyboard.
    public bool textInputActive;
    public float disableControlsTimer;
    public List<InputKey> disableControlsExcept = new();

    public void DisableControlsExcept(float _time, List<InputKey> _exceptKeys)
    {
        disableControlsTimer = _time;
        disableControlsExcept = _exceptKeys;
    }

    private void Update()
    {
        if (disableControlsTimer > 0f) disableControlsTimer -= UnityEngine.Time.deltaTime;
    }
}
