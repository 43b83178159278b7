// Stand-in for the Unity engine's UI (UnityEngine.UI): an Image and a Text that hold what is set
// on them and draw nothing.
namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public float fillAmount = 1f;
        public Color color = Color.white;
    }

    public class Text : MonoBehaviour
    {
        public string text = "";
    }
}
