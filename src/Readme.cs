using System;
using UnityEngine;
using UnityEngine.UIElements;

/// Project readme asset: styles, icon, title and linked text sections.
public class Readme : ScriptableObject {
    public StyleSheet commonStyle;
    public StyleSheet darkStyle;
    public StyleSheet lightStyle;
    public Texture2D icon;
    public string title;
    public Section[] sections;
    public bool loadedLayout;

    [Serializable]
    public class Section {
        /// <summary>
        /// Plain serialized text fields for one section of the readme.
        /// </summary>
        public string heading, text, linkText, url;
    }
}
