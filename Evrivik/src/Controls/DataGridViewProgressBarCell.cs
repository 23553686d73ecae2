/*
 * Shows an integer cell value as a progress bar image inside a grid cell. The value is converted
 * to an int, and a negative or unconvertible value shows a shared 1x1 image. Any other value sizes
 * a ProgressBar to the cell, sets its value, and draws it into a bitmap that becomes the cell's
 * formatted value.
 */
using System;
using System.Windows.Forms;

using System.Drawing;
using System.ComponentModel;

namespace Evrivik.Controls
{
    public class DataGridViewProgressBarCell : DataGridViewImageCell
    {
        /// <summary>
        /// Each cell has its own ProgressBar, used here only to render through DrawToBitmap.
        /// </summary>
        protected ProgressBar progressBar = new ProgressBar();
        /// <summary>
        /// Holds the last bitmap returned, so the next call can dispose it.
        /// </summary>
        private Bitmap bitmap;

        /// <summary>
        /// Shared by every cell and returned whenever the value is below zero.
        /// </summary>
        private static Image emptyImage = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

        public DataGridViewProgressBarCell() : base()
        {
            ValueType = typeof(int);
            
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            progressBar.Step = 1;
        }

        protected override object GetFormattedValue(object value, int rowIndex, ref DataGridViewCellStyle cellStyle,
            TypeConverter valueTypeConverter, TypeConverter formattedValueTypeConverter,
            DataGridViewDataErrorContexts context)
        {
            int currentValue;
            if (value is int)
            {
                currentValue = (int)value;
            }
            else
            {
                try
                {
                    currentValue = Convert.ToInt32(value);
                }
                catch
                {
                    // -1 sends an unconvertible value, such as a non-numeric string, to the empty
                    // image below.
                    currentValue = -1;
                }
            }
            if (currentValue < 0)
            {
                return emptyImage;
            }

            // A new bitmap is made on every call, 1 pixel smaller than the cell, and the previous
            // one is released. Example: a 101 by 23 cell gives a 100x22 bitmap with a 92x14 bar
            // at (4,4).
            if (bitmap != null)
                bitmap.Dispose();
            bitmap = new Bitmap(OwningColumn.Width - 1, OwningRow.Height - 1);
            progressBar.Height = bitmap.Height - 8;
            progressBar.Width = bitmap.Width - 8;
            // Clamped to Maximum because ProgressBar.Value rejects values above it; 150 draws a
            // full bar.
            progressBar.Value = Math.Min(currentValue, 100);
            // The background follows the cell's selection state, so a selected row shows its
            // selection color around the bar.
            progressBar.BackColor = Selected ? cellStyle.SelectionBackColor : cellStyle.BackColor;

            progressBar.Update();
            progressBar.DrawToBitmap(bitmap, new Rectangle(4, 4, progressBar.Width, progressBar.Height));

            return bitmap;
        }
    }
}
