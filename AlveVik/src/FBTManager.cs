/*
 * Translates UI strings, first from a table supplied at run time and then from translations saved
 * in the settings store under an "fbt." key prefix. Callers that ask before a translation exists
 * get the source text at once and are queued by that text; ProvideTranslations replaces the table
 * and invokes and discards each queued callback it covers. ControlFBT applies this to a control's
 * Text property.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace AlveVik
{
    public class FBTManager : SingletonBase<FBTManager>
    {
        private readonly Dictionary<string, List<Action<string>>> textToCallback;
        private readonly Dictionary<string, string> translations;

        private const string LocalFBTPrefix = "fbt.";

        public FBTManager()
        {
            this.textToCallback = new Dictionary<string, List<Action<string>>>();
            this.translations = new Dictionary<string, string>();
        }

        public void ProvideTranslations(IDictionary<string, object> translations)
        {
            // The table is replaced, not merged; queued callbacks for texts the new table lacks
            // stay queued.
            this.translations.Clear();

            foreach (KeyValuePair<string, object> entry in translations)
            {
                string translatedValue = entry.Value.ToString();
                this.translations[entry.Key] = translatedValue;

                if (this.textToCallback.ContainsKey(entry.Key))
                {
                    // Each queued callback runs once with the translation and is removed, so later
                    // tables do not call it again.
                    List<Action<string>> actions = this.textToCallback[entry.Key];
                    this.textToCallback.Remove(entry.Key);

                    foreach (Action<string> action in actions)
                    {
                        action.Invoke(translatedValue);
                    }
                }
            }
        }

        public void ProvideLocalTranslations(IDictionary<string, object> translations)
        {
            if (translations == null)
            {
                return;
            }

            Dictionary<string, string> addTranslations = new Dictionary<string, string>();
            foreach (KeyValuePair<string, object> entry in translations)
            {
                // For example a key "Play" is saved as the setting "fbt.Play"; these values are
                // only persisted and trigger no queued callbacks.
                addTranslations[LocalFBTPrefix + entry.Key] = entry.Value.ToString();
            }

            SingletonBase<FBSettings>.Instance.SetValues(addTranslations);
        }

        public void ClearTranslations()
        {
            translations.Clear();
            // Dropping the queue means callbacks still waiting on a translation are never called
            // again.
            textToCallback.Clear();
        }

        /// <summary>
        /// Gets the current translated text
        /// </summary>
        /// <param name="text">Text to translate</param>
        /// <param name="callback">Callback with value. This may be called more than once when real translations arrive</param>
        public void FBT(String text, Action<string> callback)
        {
            // With a translation available the callback runs once and is not queued; otherwise it
            // runs now with the untranslated text and again when ProvideTranslations supplies one.
            string result = this.FBT(text);
            if (result != null)
            {
                callback.Invoke(result);
                return;
            }

            AddCallbackToList(text, callback);

            callback.Invoke(text);
        }

        /// <summary>
        /// Gets the current translated text
        /// </summary>
        /// <param name="text">Text to translate</param>
        /// <returns>The translated text or null if it is not available</returns>
        public string FBT(string text)
        {
            if (!translations.ContainsKey(text))
            {
                return GetLocalFBT(text);
            }
            return translations[text];
        }

        public void ControlFBT(string text, Control control, Func<string, string> modifier)
        {
            // The modifier is applied to every delivered value, the placeholder included, so
            // translation => translation + ":" keeps the colon after a late translation.
            this.FBT(text, translation => control.Text = modifier.Invoke(translation));
        }

        public void ControlFBT(string text, Control control)
        {
            this.ControlFBT(text, control, translation => translation);
        }

        private void AddCallbackToList(string text, Action<string> callback)
        {
            if (!textToCallback.ContainsKey(text))
            {
                textToCallback[text] = new List<Action<string>>();
            }

            textToCallback[text].Add(callback);
        }

        static string GetLocalFBT(string text)
        {
            // Gives null when no local entry exists, since the settings lookup defaults to
            // default(string).
            return SingletonBase<FBSettings>.Instance.GetValue<string>(LocalFBTPrefix + text);
        }
    }
}
