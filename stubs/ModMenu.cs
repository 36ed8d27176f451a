// Stand-in for the ModMenu mod's content API (content builders, the option list and its button
// and picker rows, the info panel), written from this plugin's and the example's calls; not ModMenu.
// The menu is built each time the pause menu opens: per plugin a header and a picker for each setting
// with a list of acceptable values, then the registered content.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using ModMenu.Behaviours.OptionList;
using ModMenu.Behaviours.OptionList.Dummies;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ModMenu.Api
{
    public static class ModMenuCustomisation
    {
        static readonly List<Action<OptionListContext>> builders = new List<Action<OptionListContext>>();

        public static void RegisterContentBuilder(Action<OptionListContext> builder) =>
            builders.Add(builder ?? throw new ArgumentNullException(nameof(builder)));

        /// <summary>The pause menu's side: builds the mod menu under parent and returns it.</summary>
        internal static GameObject Open(Transform parent)
        {
            var menu = new GameObject("ModMenu", typeof(RectTransform));
            menu.transform.SetParent(parent, false);
            var context = new OptionListContext(menu.AddComponent<OptionList>());
            foreach (BaseUnityPlugin plugin in UnityEngine.Object.FindObjectsOfType<BaseUnityPlugin>())
            {
                context.AppendHeader(plugin.Metadata.Name);
                foreach (ConfigEntryBase entry in plugin.Config.Entries)
                    if (entry.Description.AcceptableValues is AcceptableValueList<string> values)
                        context.AppendRow(entry.Definition.Key).AddComponent<DropdownDummy>().SetUp(entry, values.AcceptableValues);
            }
            foreach (Action<OptionListContext> builder in builders) builder(context);
            return menu;
        }
    }
}

namespace ModMenu.Behaviours.OptionList
{
    /// <summary>The menu's rows, in order, and its info panel.</summary>
    public class OptionList : MonoBehaviour
    {
        public readonly List<GameObject> Rows = new List<GameObject>();
        public string InfoTitle, InfoSubtitle, InfoBody;
    }

    public class OptionListContext
    {
        readonly OptionList list;

        internal OptionListContext(OptionList list) => this.list = list;

        /// <summary>A new row showing its label.</summary>
        internal GameObject AppendRow(string label)
        {
            var row = new GameObject(label, typeof(RectTransform));
            row.transform.SetParent(list.transform, false);
            row.AddComponent<TextMeshProUGUI>().text = label;
            list.Rows.Add(row);
            return row;
        }

        public void AppendHeader(string text) => AppendRow(text).GetComponent<TextMeshProUGUI>().fontStyle = FontStyles.Bold;

        public ButtonDummy AppendButton(string label, string buttonText, Action onClick)
        {
            var dummy = AppendRow(label).AddComponent<ButtonDummy>();
            dummy.ButtonText = buttonText;
            dummy.button.onClick.AddListener(() => onClick());
            return dummy;
        }

        public void SetInfoPanelContents(string title, string subtitle, string body)
        {
            list.InfoTitle = title;
            list.InfoSubtitle = subtitle;
            list.InfoBody = body;
        }
    }
}

namespace ModMenu.Behaviours.OptionList.Dummies
{
    /// <summary>A labelled button; the pointer over it raises OnItemHovered.</summary>
    public class ButtonDummy : MonoBehaviour
    {
        public Button button;
        TextMeshProUGUI caption;
        public event Action OnItemHovered;

        private void Awake()
        {
            var child = new GameObject("Button", typeof(RectTransform));
            child.transform.SetParent(transform, false);
            button = child.AddComponent<Button>();
            caption = child.AddComponent<TextMeshProUGUI>();
        }

        public string ButtonText { get => caption.text; set => caption.text = value; }

        /// <summary>The host's pointer entering the row.</summary>
        public void Hover() => OnItemHovered?.Invoke();
    }

    /// <summary>A picker for a setting: it offers its options and shows the entry's value.</summary>
    public class DropdownDummy : MonoBehaviour
    {
        public ConfigEntryBase Entry { get; private set; }
        public string[] Options { get; private set; }

        internal void SetUp(ConfigEntryBase entry, string[] options)
        {
            Entry = entry;
            SetOptions(options);
        }

        public void SetOptions(string[] options) => Options = (string[])options.Clone();
    }
}
