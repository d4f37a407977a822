// Stand-in for Unity's UI (UnityEngine.UI) and TextMesh Pro: only the members that the project's scripts call.
using UnityEngine;

namespace UnityEngine.UI
{
    public class Slider : Behaviour { public float value; }

    public class RawImage : Behaviour { public Texture texture; }

    public class Image : Behaviour { }

    public class Text : Behaviour { public string text = ""; }
}

namespace TMPro
{
    public class TextMeshProUGUI : Behaviour { public string text = ""; }
}
