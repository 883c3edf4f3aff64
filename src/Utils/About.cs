using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimPureQoLModPack.Patches;

namespace ValheimPureQoLModPack.Utils
{
    public static class About
    {
        public const string Author = "TallaRel/Velvanix";
        private const string ContactForm = "https://tally.so/r/YOUR_FORM_ID";
        private const string Kofi = "https://ko-fi.com/velvanix";

        public static string Version() => Plugin.PluginVersion;
        public static string AuthorName() => Author;
        public static bool Always() => true;

        // Both actions open an external link in the player's browser and then run `done`.
        // Contact first confirms, then opens a form whose link carries the mod version and the
        // player's language.
        public static void AskContact(Action done)
        {
            // Both query values go through `Uri.EscapeDataString`, so spaces, ampersands or other
            // reserved characters in the version or the language name can't break the query
            // string.
            string url = ContactForm +
                         "?version=" + Uri.EscapeDataString(Plugin.PluginVersion) +
                         "&language=" + Uri.EscapeDataString(Localization.instance.GetSelectedLanguage());
            AskOpen("qol_about_contact_title", "qol_about_contact_text", url, done);
        }

        public static void AskKofi(Action done) => AskOpen("qol_about_kofi_title", "qol_about_kofi_text", Kofi, done);

        private static void AskOpen(string titleKey, string textKey, string url, Action done)
        {
            // Without the popup UI the link opens at once with no confirmation, and `done` still
            // runs, so the caller's follow-up never depends on the popup existing.
            if (!UnifiedPopup.IsAvailable())
            {
                Open(url);
                done?.Invoke();
                return;
            }

            // Each button pops the popup before it acts. Yes opens the link and then runs `done`;
            // No only runs `done`. Whichever is pressed, `done` runs exactly once.
            UnifiedPopup.Push(new YesNoPopup(
                ModLocalization.Get(titleKey),
                ModLocalization.Get(textKey),
                () => { UnifiedPopup.Pop(); Open(url); done?.Invoke(); },
                () => { UnifiedPopup.Pop(); done?.Invoke(); }));

            // Label the yes/no buttons explicitly.
            UnifiedPopup popup = UnifiedPopup.instance;
            // The captions are written after `Push`, so they land on the popup that was just
            // shown, using that instance's own ok and cancel text, localized.
            popup.buttonRightText.text = Localization.instance.Localize(popup.okText);
            popup.buttonLeftText.text = Localization.instance.Localize(popup.cancelText);
        }

        private static void Open(string url)
        {
            // `Application.OpenURL` passes the link to the system's default handler; the log line
            // records which link was opened.
            Application.OpenURL(url);
            Plugin.Log.LogInfo($"[About] Opened {url} in the browser.");
        }
    }
}
