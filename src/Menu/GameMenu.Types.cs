using System;
using UnityEngine;
using UnityEngine.UI;

namespace Torrinex
{
    public sealed partial class GameMenu
    {
        /// <summary>One entry of the row list: what BuildPage adds, BuildRow draws and Activate runs.</summary>
        private sealed class Row
        {
            public string title, description, tag, section, stableId;
            public float gap, top;
            public bool locked, inlineChoice;
            public int unreadCount;
            public Action action;
            public Func<string> value;
            public Action<int> change;
            public Func<float> read;
            public Action<float> write;
            public float min, max;
            public Func<bool> unavailable;
            public GameAction? bindingAction;
            public Image[] bindingCells;
            public Text[] bindingLabels;
            public Image background, accent, valueBacking;
            public Text label, shown, hint;
            public Slider slider;
            public ShopNewFlair shopFlair;
        }

        /// <summary>An entry of the back-stack: the page, its argument and the focused row.</summary>
        private sealed class Location
        {
            public MenuPage page;
            public int argument, selection;
            public string selectedTitle;
        }

        /// <summary>Where "Try settings" left the menu, to come back to it after the preview match.</summary>
        private sealed class SettingsTryContext
        {
            public Location location;
            public Location[] parents;
            public Vector2 scroll;
            public bool controllerColumn;
        }

        /// <summary>The shop state a try-on preview returns to.</summary>
        private sealed class ShopTryOnContext
        {
            public Oddment item;
            public int tab, selection, activity;
            public Quaternion rotation;
            public bool previewStats;
            public Location[] parents;
            public string focus;
        }

        /// <summary>The post-match screen's steps, in the order they are shown.</summary>
        private enum PostMatchPhase { Result, Contribution, Scoreboard, Rewards }

        private enum SkinSaveResult { None, Saved, Failed }
    }
}
