// Stand-in for the host game's classes that the plug-in touches: the GUI manager with its emote wheel,
// the wheel and its slices, the character with its data and input, and the item, camera-quad and body-part
// markers. Each method the plug-in patches does the game's plain part and is never inlined.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public bool windowBlockingInput;
    /// <summary>True while the game's own wheel is open.</summary>
    public bool wheelActive;
    public GameObject emoteWheel;
    /// <summary>The game's emote key, held to show its own wheel.</summary>
    public KeyCode emoteKey = KeyCode.R;

    void Awake() => instance = this;
    void Update() => UpdateEmoteWheel();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateEmoteWheel()
    {
        bool held = Input.GetKey(emoteKey) && !windowBlockingInput;
        if (held == wheelActive) return;
        wheelActive = held;
        emoteWheel.SetActive(held);
    }
}

public sealed class EmoteWheelData
{
    public string emoteName;
}

public sealed class EmoteWheel : MonoBehaviour
{
    private int page;
    public int pages = 1;
    public EmoteWheelSlice[] slices;
    public TextMeshProUGUI selectedEmoteName;
    public Button prevButton, nextButton;
    /// <summary>The game's emotes, eight a page.</summary>
    public EmoteWheelData[] emotes = new EmoteWheelData[0];
    internal EmoteWheelData hovered;

    void Awake()
    {
        prevButton.onClick.AddListener(() => Flip(-1));
        nextButton.onClick.AddListener(() => Flip(1));
    }
    void OnEnable() => InitWheel();
    /// <summary>The game plays the hovered emote when its wheel closes.</summary>
    void OnDisable() => Choose();

    void Flip(int step)
    {
        page = Mathf.Clamp(page + step, 0, pages - 1);
        InitWheel();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void InitWheel()
    {
        hovered = null;
        selectedEmoteName.text = "";
        prevButton.gameObject.SetActive(page > 0);
        nextButton.gameObject.SetActive(page + 1 < pages);
        for (int i = 0; i < slices.Length; i++)
            slices[i].Init(page * slices.Length + i < emotes.Length ? emotes[page * slices.Length + i] : null, this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Choose()
    {
        if (hovered != null && Character.localCharacter) Character.localCharacter.lastEmote = hovered.emoteName;
    }
}

public sealed class EmoteWheelSlice : MonoBehaviour
{
    public Image image;
    public Button button;
    internal EmoteWheelData data;
    EmoteWheel wheel;

    public void Init(EmoteWheelData data, EmoteWheel wheel)
    {
        this.data = data; this.wheel = wheel;
        button.interactable = data != null;
    }

    /// <summary>Called on pointer enter.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hover()
    {
        if (!button.interactable) return;
        wheel.hovered = data;
        wheel.selectedEmoteName.text = data.emoteName;
    }

    /// <summary>Called on pointer leave.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dehover()
    {
        if (wheel.hovered != data) return;
        wheel.hovered = null;
        wheel.selectedEmoteName.text = "";
    }
}

public sealed class CharacterData
{
    public bool dead, isClimbing, usingEmoteWheel;
}

public sealed class CharacterStats
{
    public bool won;
}

public sealed class CharacterRefs
{
    public CharacterStats stats = new();
}

public sealed class Character : MonoBehaviour
{
    public static Character localCharacter;
    public CharacterData data = new();
    public CharacterRefs refs = new();
    public CharacterInput input;
    /// <summary>The emote the game last played on this character.</summary>
    public string lastEmote;

    void Awake() => input = GetComponent<CharacterInput>() ?? gameObject.AddComponent<CharacterInput>();
    void Update() { if (this == localCharacter) input.Sample(); }
}

public sealed class CharacterInput : MonoBehaviour
{
    public bool usePrimaryWasPressed, usePrimaryIsPressed, usePrimaryWasReleased;
    public bool useSecondaryWasPressed, useSecondaryIsPressed, useSecondaryWasReleased;
    public float scrollInput;
    public bool scrollForwardWasPressed, scrollBackwardWasPressed, scrollForwardIsPressed, scrollBackwardIsPressed;
    public bool selectSlotForwardWasPressed, selectSlotBackwardWasPressed;

    /// <summary>The game's per-frame read of the player's input.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sample()
    {
        usePrimaryWasPressed = Input.GetMouseButtonDown(0); usePrimaryIsPressed = Input.GetMouseButton(0);
        usePrimaryWasReleased = Input.GetMouseButtonUp(0);
        useSecondaryWasPressed = Input.GetMouseButtonDown(1); useSecondaryIsPressed = Input.GetMouseButton(1);
        useSecondaryWasReleased = Input.GetMouseButtonUp(1);
        scrollInput = Input.mouseScrollDelta.y;
        scrollForwardWasPressed = scrollForwardIsPressed = selectSlotForwardWasPressed = scrollInput > 0;
        scrollBackwardWasPressed = scrollBackwardIsPressed = selectSlotBackwardWasPressed = scrollInput < 0;
    }
}

public sealed class Item : MonoBehaviour
{
    public Character holderCharacter, trueHolderCharacter;
}

public sealed class CameraQuad : MonoBehaviour { }

public sealed class Bodypart : MonoBehaviour { }
