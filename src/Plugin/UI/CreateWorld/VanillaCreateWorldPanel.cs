/*
 * Takes the game's own create-world panel apart so its look can be reused. The constructor reads
 * the Cancel button and the name and seed label texts from the live panel. It clones the optional
 * name tip and the whole panel onto a separate shelf, then strips the panel clone down to its
 * backing frame. Frame and NameTip then give out fresh copies of those shelf templates under any
 * parent, and HideOriginal switches the vanilla panel off.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Worldhalla.Plugin.UI.Util;
using Object = UnityEngine.Object;

namespace Worldhalla.Plugin.UI.CreateWorld
{
    // Vanilla's create-world panel, kept as a template: the frame copy and the name-tip
    // clone live on a shelf of their own, away from the original panel.
    public sealed class VanillaCreateWorldPanel
    {
        private const string CANCEL = "Cancel";
        private const string GENERATE_SEED = "GenerateSeed";
        private const string NAME_LABEL = "name";
        private const string NAME_TIP = "name_tip";
        private const string SEED_LABEL = "seed";

        public Button Cancel { get; }
        public string NameLabelKey { get; }
        public string SeedLabelKey { get; }

        private readonly Transform original;
        private readonly GameObject frame;
        private readonly GameObject nameTip;

        public VanillaCreateWorldPanel(FejdStartup startup)
        {
            Transform shelf = GuiElementPalette.NewShelf(startup, "WorldhallaCreateWorldPanel");
            // The panel is taken to be the parent of the game's name field.
            original = startup.m_newWorldName.transform.parent;

            // This is the original panel's own button, not a copy.
            Cancel = original.Find(CANCEL).GetComponent<Button>();
            // The label's text is read as it stands on the live panel.
            NameLabelKey = original.Find(NAME_LABEL).GetComponent<TMP_Text>().text;
            SeedLabelKey = original.Find(SEED_LABEL).GetComponent<TMP_Text>().text;

            Transform nameTipOriginal = original.Find(NAME_TIP);
            // With no tip on the panel, nameTip stays null and NameTip returns null.
            if (nameTipOriginal != null)
                nameTip = Object.Instantiate(nameTipOriginal.gameObject, shelf);

            // The clone starts with all of the original's children; the loop below removes the
            // listed ones.
            frame = Object.Instantiate(original.gameObject, shelf);

            // Keep only the backing panel: this copy carries vanilla's input fields
            string[] strippedChildren = new[]
            {
                startup.m_newWorldName.name,
                startup.m_newWorldSeed.name,
                startup.m_newWorldDone.name,
                CANCEL,
                GENERATE_SEED,
                NAME_LABEL,
                NAME_TIP,
                SEED_LABEL
            };
            foreach (string name in strippedChildren)
            {
                Transform child = frame.transform.Find(name);
                
                // Names that aren't found are skipped. DestroyImmediate removes them at once, so
                // copies made by Frame in the same frame don't carry them.
                if (child != null)
                    Object.DestroyImmediate(child.gameObject);
            }
        }

        // A copy of the panel's backing frame, ready for a raw child to be added
        public RectTransform Frame(Transform parent, string name)
        {
            RectTransform copy = (RectTransform) Object.Instantiate(frame, parent).transform;
            copy.name = name;
            return copy;
        }

        public TMP_Text NameTip(Transform parent)
        {
            // Each call makes a new instance; the shelf template itself is never handed out.
            return nameTip == null ? null : Object.Instantiate(nameTip, parent).GetComponent<TMP_Text>();
        }

        public void HideOriginal()
        {
            original.gameObject.SetActive(false);
        }
    }
}
