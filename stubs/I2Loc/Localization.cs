// Stand-in for I2 Localization (I2.Loc): no language sources are loaded, so a term translates to itself.
using UnityEngine;

namespace I2.Loc
{
    public static class ScriptLocalization
    {
        /// <summary>The translation of term; the term itself when no translation is known.</summary>
        public static string Get(string term)
        {
            return term;
        }
    }

    public static class LocalizationManager
    {
        /// <summary>Code of the current language ("en", ...); empty while no language is loaded.</summary>
        public static string CurrentLanguageCode { get; set; } = string.Empty;
    }

    /// <summary>Puts the translation of Term into the text component on the same GameObject.</summary>
    public class Localize : MonoBehaviour
    {
        string mTerm = string.Empty;

        public string Term
        {
            get { return mTerm; }
            set
            {
                mTerm = value;
                OnLocalize();
            }
        }

        void OnLocalize()
        {
            if (string.IsNullOrEmpty(mTerm))
                return;
            string translation = ScriptLocalization.Get(mTerm);
            TMPro.TextMeshProUGUI tmp = GetComponent<TMPro.TextMeshProUGUI>();
            if (tmp != null)
            {
                tmp.text = translation;
                return;
            }
            UnityEngine.UI.Text text = GetComponent<UnityEngine.UI.Text>();
            if (text != null)
                text.text = translation;
        }
    }
}
