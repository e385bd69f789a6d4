// Stand-in for TextMeshPro (member the UI calls): whether the text was cut to fit. The stand-in lays out no text, so nothing is cut.
namespace TMPro
{
    public abstract partial class TMP_Text
    {
        public bool isTextTruncated => false;
    }
}
