/*
 * A user control that edits a database connection's name, server, database, login and password in
 * five labeled text boxes. SetData copies a DatabaseCommSettings object into the boxes, or clears
 * them all when given null. GetData writes the box texts back into an object the caller supplies
 * and does nothing on null, so the caller keeps ownership of the settings instance. The label and
 * text box properties expose the designer-created controls so a host form can relabel or adjust
 * them.
 */
using Evrivik.Classes;
using System.Windows.Forms;

namespace Evrivik.Controls
{
    public partial class DatabaseCommSettingsControl : UserControl
    {
        public DatabaseCommSettingsControl()
        {
            InitializeComponent();

            // This must come after InitializeComponent, which creates the text boxes. Passing null
            // starts the control with every box empty.
            SetData(null);
        }

        public void SetData(DatabaseCommSettings settings)
        {
            if (settings != null)
            {
                textboxName.Text = settings.Name;
                textboxServer.Text = settings.Server;
                textboxDatabase.Text = settings.Database;
                textboxLogin.Text = settings.Login;
                textboxPassword.Text = settings.Password;
            }
            else
            {
                textboxName.Text = string.Empty;
                textboxServer.Text = string.Empty;
                textboxDatabase.Text = string.Empty;
                textboxLogin.Text = string.Empty;
                textboxPassword.Text = string.Empty;
            }
        }

        /// <summary>
        /// Fills an existing object instead of creating one. Every field is overwritten with its
        /// box's text, so an empty box stores an empty string.
        /// </summary>
        public void GetData(DatabaseCommSettings settings)
        {
            if (settings != null)
            {
                settings.Name = textboxName.Text;
                settings.Server = textboxServer.Text;
                settings.Database = textboxDatabase.Text;
                settings.Login = textboxLogin.Text;
                settings.Password = textboxPassword.Text;
            }
        }

        /// <summary>
        /// These accessors return the live controls, so any change a host makes to them shows at
        /// once.
        /// </summary>
        public Label LabelName
        {
            get
            {
                return labelName;
            }
        }

        public Label LabelServer
        {
            get
            {
                return labelServer;
            }
        }

        public Label LabelDatabase
        {
            get
            {
                return labelDatabase;
            }
        }

        public Label LabelLogin
        {
            get
            {
                return labelLogin;
            }
        }

        public Label LabelPassword
        {
            get
            {
                return labelPassword;
            }
        }

        public TextBox TextBoxName
        {
            get
            {
                return textboxName;
            }
        }

        public TextBox TextBoxServer
        {
            get
            {
                return textboxServer;
            }
        }

        public TextBox TextBoxDatabase
        {
            get
            {
                return textboxDatabase;
            }
        }

        public TextBox TextBoxLogin
        {
            get
            {
                return textboxLogin;
            }
        }

        public TextBox TextBoxPassword
        {
            get
            {
                return textboxPassword;
            }
        }
    }
}
