/*
 * A grid column whose cells show their integer values as progress bar images.
 */
using System.Windows.Forms;

namespace Evrivik.Controls
{
    public class DataGridViewProgressBarColumn : DataGridViewImageColumn
    {
        public DataGridViewProgressBarColumn()        
        {
            CellTemplate = new DataGridViewProgressBarCell();
        }
    }
}
