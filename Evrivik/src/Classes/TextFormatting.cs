/*
 * Parses a brace template once into a list of literal and key items, then fills it from a
 * dictionary on each Format call. CreateFrom walks the string, collecting characters in one buffer
 * that is flushed as a literal item when a key opens and as a key item when it closes, so the
 * items keep their source order. Format joins the items, looking up each key's value. EMPTY is a
 * shared template with no items.
 */
#region Using directives
using System.Text;
using System.Collections;
using System.Collections.Generic;
using Evrivik.Classes;
#endregion
namespace Evrivik.Classes
{
    /// <summary>
    /// Template in which {key} is replaced by a value and "{{" writes a literal '{'.
    /// </summary>
    public class TextFormatting
    {
        #region Constants
        public const char KEY_START = '{';
        public const char KEY_END = '}';
        #endregion
        #region Fields
        /// <summary>
        /// Shared template with no items; its Format returns an empty string.
        /// </summary>
        public static readonly TextFormatting EMPTY;
        private readonly List<TextFormattingItem> mItems;
        #endregion
        #region Static constructor
        static TextFormatting()
        {
            EMPTY = new TextFormatting();
        }
        #endregion
        #region Static Methods
        /// <summary>
        /// Returns an empty template for null or empty input. Example: "Hi {name}!" gives the
        /// literal "Hi ", the key "name" and the literal "!". "{{x}" gives the single literal
        /// "{x}", because a '}' outside a key is plain text.
        /// </summary>
        public static TextFormatting CreateFrom(string FormatString)
        {
            TextFormatting textFormatting = new TextFormatting();

            if (!string.IsNullOrEmpty(FormatString))
            {
                StringBuilder key = new StringBuilder(FormatString.Length);
                bool IsInKeyName = false;

                // Inside a key a '{' is kept as part of the name, and "{}" gives a key with empty
                // text.
                for (int i = 0; i < FormatString.Length; i++)
                {
                    // Key start
                    if (FormatString[i] == KEY_START && !IsInKeyName)
                    {
                        // Escaped KEY_START
                        if (i < FormatString.Length - 1 && FormatString[i + 1] == KEY_START)
                        {
                            key.Append(KEY_START);
                            i++;
                        }
                        else
                        {
                            // Flushing here keeps the literal text ahead of the key in the item
                            // list; empty literals are not stored.
                            if (key.Length > 0)
                            {
                                TextFormattingItem item = new TextFormattingItem(key.ToString(), false);
                                textFormatting.mItems.Add(item);
                                key.Remove(0, key.Length);
                            }
                            IsInKeyName = true;
                        }
                    }
                    // Key end
                    else if (FormatString[i]==KEY_END & IsInKeyName)
                    {
                        // The key name is stored as written, without trimming, so "{ name }" looks
                        // up " name ".
                        TextFormattingItem item = new TextFormattingItem(key.ToString(), true);
                        textFormatting.mItems.Add(item);
                        key.Remove(0, key.Length);
                        IsInKeyName = false;
                    }
                    else
                    {
                        key.Append(FormatString[i]);
                    }

                }

                // Add any remaining trailing text, with the brace of a key left open
                if (IsInKeyName)
                    key.Insert(0, KEY_START);
                // For "a{b" this adds the literal "{b" after the literal "a".
                if (key.Length > 0)
                {
                    TextFormattingItem item = new TextFormattingItem(key.ToString(), false);
                    textFormatting.mItems.Add(item);
                    key.Remove(0, key.Length);
                }
            }

            return textFormatting;
        }
        #endregion
        #region Constructors
        private TextFormatting()
        {
            this.mItems = new List<TextFormattingItem>();
        }
        #endregion
        #region Properties
        /// <summary>
        /// Returns the list the template itself uses, so changes made to it change later Format
        /// output.
        /// </summary>
        public List<TextFormattingItem> Items
        {
            get { return this.mItems; }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Keys are matched with the dictionary's own comparer, so case handling depends on how
        /// Values was built.
        /// </summary>
        public string Format(IDictionary<string, string> Values)
        {
            StringBuilder result = new StringBuilder();

            foreach (TextFormattingItem item in this.Items)
            {
                if (item.IsKeyName)
                {
                    string value;
                    // Keys with no value are written as empty text.
                    Values.TryGetValue(item.Text, out value);
                    result.Append(value ?? string.Empty);
                }
                else
                {
                    result.Append(item.Text);
                }
            }
            return result.ToString();
        }
        #endregion
    }
    /// <summary>
    /// One piece of a template: literal text, or a key name when IsKeyName is true.
    /// </summary>
    public class TextFormattingItem
    {
        #region Fields
        private readonly string mText;
        private readonly bool mIsKeyName;
        #endregion
        #region Constructors
        public TextFormattingItem(string text, bool isKeyName)
        {
            this.mText = text;
            this.mIsKeyName = isKeyName;
        }
        #endregion
        #region Properties
        public string Text
        {
            get { return this.mText; }
        }

        public bool IsKeyName
        {
            get { return this.mIsKeyName; }
        }

        #endregion
        #region Methods
        public override string ToString()
        {
            if (IsKeyName)
            {
                // Keys are shown in square brackets so they stand apart from literal text.
                return string.Format("[{0}]", Text);
            }
            else
            {
                return Text;
            }
        }
        #endregion
    }
}
