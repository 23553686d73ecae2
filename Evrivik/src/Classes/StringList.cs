/*
 * Keeps a list of strings with a change event, a configurable comparison for lookups, and
 * conversion to and from delimited text. Add, Clear and the DelimitedText setter declared here
 * raise Changed unless updates are suspended by BeginUpdate; inherited members such as Remove or
 * Insert do not raise it. EndUpdate releases one level of suspension without raising the event.
 * The DelimitedText setter refills the list silently and then raises one Changed.
 */
using System;
using System.Text;

namespace Evrivik.Classes
{
    public class StringList : System.Collections.Generic.List<string>
    {
        /// <summary>
        /// Nesting depth of BeginUpdate calls; Changed fires only at zero.
        /// </summary>
        protected int updateLock = 0;

        public StringList()
            : this(StringComparison.CurrentCulture)
        {
        }

        public StringList(StringComparison comparison)
        {
            this.Comparison = comparison;
        }

        public event EventHandler Changed;

        /// <summary>
        /// Used by Contains and IndexOf; the parameterless constructor sets CurrentCulture.
        /// </summary>
        public StringComparison Comparison;

        public char Delimiter = ';';

        public void BeginUpdate()
        {
            this.updateLock++;
        }

        public void EndUpdate()
        {
            // Extra EndUpdate calls stop at zero instead of going negative.
            if (this.updateLock > 0)
                this.updateLock--;
        }

        public void Add(string text)
        {
            if (text == null)
                throw new ArgumentNullException("text");
            base.Add(text);
            this.OnChanged();
        }

        public void Clear()
        {
            base.Clear();
            this.OnChanged();
        }

        public bool Contains(string text)
        {
            // Compares with Comparison rather than the ordinal equality that List<string> uses by
            // default.
            return this.Exists((s) => { return string.Equals(text, s, this.Comparison); });
        }

        public int IndexOf(string text)
        {
            return this.FindIndex((s) => { return string.Equals(text, s, this.Comparison); });
        }

        public string DelimitedText
        {
            get
            {
                System.Text.StringBuilder str = new System.Text.StringBuilder();
                // The delimiter goes only between items, so an empty list gives an empty string
                // and a, b gives 'a;b'.
                for (int i = 0; i < this.Count; i++)
                {
                    str.Append(this[i]);
                    if (i < this.Count - 1) 
						str.Append(this.Delimiter);
                }
                return str.ToString();
            }
            set
            {
                // Null clears the list, and Clear raises Changed once.
                if (value == null)
                {
                    this.Clear();
                }
                else
                {
					// Split keeps empty parts, so 'a;;b' yields three items and an empty string
					// yields one empty item.
					string[] arr = value.Split(this.Delimiter);
                    // Suspension makes Clear and each Add silent, so the one OnChanged after
                    // EndUpdate reports the whole refill. If the caller had already suspended
                    // updates, that final call is silent too.
                    this.BeginUpdate();
                    try
                    {
                        this.Clear();
                        foreach (string s in arr)
                            this.Add(s);
                    }
                    finally
                    {
                        this.EndUpdate();
                    }
                    this.OnChanged();
                }
            }
        }

        protected virtual void OnChanged()
        {
            if ((this.updateLock == 0) && (this.Changed != null))
                this.Changed(this, new EventArgs());
        }
    }
}
