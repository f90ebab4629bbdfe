// The engine's stand-in (TMPro): placeholder TMP_Text, TextMeshProUGUI and TMP_FontAsset for the game's UI part
// until the UI part's land.
namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object { }
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
    }
    public class TextMeshProUGUI : TMP_Text { }
}
