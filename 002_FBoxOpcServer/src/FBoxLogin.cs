/*
 * Shows a login dialog that takes a user name and password, gets a token through a TokenManager
 * built on a DefaultCredentialProvider, and on success passes both objects to the subscriber of
 * LoginStatueEvent. Remembered accounts are kept in a dictionary keyed by user name. That
 * dictionary is binary-serialized to PathManager.UserInfoFile, read on load and on selection
 * change, and rewritten after each successful login. A password is stored in its UserInfo.Protect
 * form only when the remember box is ticked, and as an empty string otherwise. Closing the dialog
 * without a successful login ends the application.
 */
namespace FBoxOpcServer
{
    using FBoxDataServer;
    using FBoxOpcServer.Helper;
    using FBoxOpcServer.Properties;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Windows.Forms;

    public class FBoxLogin : Form
    {
        private GroupBox userInfoGroupBox;
        private TextBox passwordTextBox;
        private Label passwordLabel;
        private Label userNameLabel;
        private Button exitButton;
        private Button loginButton;
        private Label clearLabel;
        private CheckBox rememberPasswordCheckBox;
        private ComboBox userNameComboBox;
        private Label urlSettingsLabel;

        private readonly string clientId;
        private readonly OpcUserCredentialEventArgs credentialEventArgs;
        private IContainer components;
        private readonly RegisterHelper registerHelper;
        private ICredentialProvider credentialProvider;
        /// <summary>
        /// Set only after a successful login; FBoxLogin_Closing reads it to decide whether closing
        /// the form ends the application.
        /// </summary>
        private bool loggedIn;

        private TokenManager tokenManager;
        /// <summary>
        /// Replaced each time the user file is read, reset to empty by the clear label, and written
        /// back in full by LoginButton_Click.
        /// </summary>
        private Dictionary<string, UserInfo> userInfos;
        /// <summary>
        /// Must be assigned before login can proceed; with no subscriber, LoginButton_Click returns
        /// right after validation without requesting a token.
        /// </summary>
        public Action<TokenManager, ICredentialProvider> LoginStatueEvent;

        /// <summary>
        /// RegisterEvents must run after InitializeComponent because it attaches handlers to
        /// controls created there. The title set here is overwritten in FBoxLogin_Load.
        /// </summary>
        public FBoxLogin(OpcUserCredentialEventArgs opcUserCredentialEventArgs, string clientId)
        {
            this.InitializeComponent();
            this.RegisterEvents();
            this.credentialEventArgs = opcUserCredentialEventArgs;
            this.clientId = clientId;
            this.registerHelper = new RegisterHelper();
            this.userInfos = new Dictionary<string, UserInfo>();
            this.Text = AppSettingsHelper.GetString("AppName") + "";
        }

        /// <summary>
        /// The login button is the AcceptButton, so pressing Enter runs LoginButton_Click. Layout
        /// is suspended while children are added and resumed once at the end.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(FBoxLogin));
            this.userInfoGroupBox = new System.Windows.Forms.GroupBox();
            this.urlSettingsLabel = new System.Windows.Forms.Label();
            this.userNameComboBox = new System.Windows.Forms.ComboBox();
            this.clearLabel = new System.Windows.Forms.Label();
            this.rememberPasswordCheckBox = new System.Windows.Forms.CheckBox();
            this.passwordTextBox = new System.Windows.Forms.TextBox();
            this.passwordLabel = new System.Windows.Forms.Label();
            this.userNameLabel = new System.Windows.Forms.Label();
            this.exitButton = new System.Windows.Forms.Button();
            this.loginButton = new System.Windows.Forms.Button();
            this.userInfoGroupBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // userInfoGroupBox
            // 
            this.userInfoGroupBox.Controls.Add(this.urlSettingsLabel);
            this.userInfoGroupBox.Controls.Add(this.userNameComboBox);
            this.userInfoGroupBox.Controls.Add(this.clearLabel);
            this.userInfoGroupBox.Controls.Add(this.rememberPasswordCheckBox);
            this.userInfoGroupBox.Controls.Add(this.passwordTextBox);
            this.userInfoGroupBox.Controls.Add(this.passwordLabel);
            this.userInfoGroupBox.Controls.Add(this.userNameLabel);
            this.userInfoGroupBox.Location = new System.Drawing.Point(5, 5);
            this.userInfoGroupBox.Margin = new System.Windows.Forms.Padding(4);
            this.userInfoGroupBox.Name = "userInfoGroupBox";
            this.userInfoGroupBox.Padding = new System.Windows.Forms.Padding(4);
            this.userInfoGroupBox.Size = new System.Drawing.Size(403, 159);
            this.userInfoGroupBox.TabIndex = 0;
            this.userInfoGroupBox.TabStop = false;
            this.userInfoGroupBox.Text = "";
            // 
            // urlSettingsLabel
            // 
            this.urlSettingsLabel.AutoSize = true;
            this.urlSettingsLabel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.urlSettingsLabel.Location = new System.Drawing.Point(300, 126);
            this.urlSettingsLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.urlSettingsLabel.Name = "ehubs3TJcGLyk76rVXj";
            this.urlSettingsLabel.Size = new System.Drawing.Size(36, 17);
            this.urlSettingsLabel.TabIndex = 7;
            this.urlSettingsLabel.Text = "label2";
            // 
            // userNameComboBox
            // 
            this.userNameComboBox.FormattingEnabled = true;
            this.userNameComboBox.Location = new System.Drawing.Point(123, 43);
            this.userNameComboBox.Margin = new System.Windows.Forms.Padding(4);
            this.userNameComboBox.Name = "pd440j8FxsTqA5wl280";
            this.userNameComboBox.Size = new System.Drawing.Size(217, 24);
            this.userNameComboBox.TabIndex = 0;
            // 
            // clearLabel
            // 
            this.clearLabel.AutoSize = true;
            this.clearLabel.Cursor = System.Windows.Forms.Cursors.Hand;
            this.clearLabel.Location = new System.Drawing.Point(219, 126);
            this.clearLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.clearLabel.Name = "tS56I2TfJVhM3DNiPS5";
            this.clearLabel.Size = new System.Drawing.Size(64, 17);
            this.clearLabel.TabIndex = 6;
            this.clearLabel.Text = "";
            // 
            // rememberPasswordCheckBox
            // 
            this.rememberPasswordCheckBox.AutoSize = true;
            this.rememberPasswordCheckBox.Location = new System.Drawing.Point(40, 126);
            this.rememberPasswordCheckBox.Margin = new System.Windows.Forms.Padding(4);
            this.rememberPasswordCheckBox.Name = "tTwBYJEEhNGI9SZIE4X";
            this.rememberPasswordCheckBox.Size = new System.Drawing.Size(86, 21);
            this.rememberPasswordCheckBox.TabIndex = 3;
            this.rememberPasswordCheckBox.Text = "";
            this.rememberPasswordCheckBox.UseVisualStyleBackColor = true;
            // 
            // passwordTextBox
            // 
            this.passwordTextBox.Location = new System.Drawing.Point(123, 86);
            this.passwordTextBox.Margin = new System.Windows.Forms.Padding(4);
            this.passwordTextBox.Name = "pGm7wYFZF3u5Xi3MXia";
            this.passwordTextBox.PasswordChar = '*';
            this.passwordTextBox.Size = new System.Drawing.Size(217, 22);
            this.passwordTextBox.TabIndex = 1;
            // 
            // passwordLabel
            // 
            this.passwordLabel.AutoSize = true;
            this.passwordLabel.Location = new System.Drawing.Point(41, 90);
            this.passwordLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.passwordLabel.Name = "tU85CHO5Jt20ZZ5JaKX";
            this.passwordLabel.Size = new System.Drawing.Size(64, 17);
            this.passwordLabel.TabIndex = 1;
            this.passwordLabel.Text = "";
            // 
            // userNameLabel
            // 
            this.userNameLabel.AutoSize = true;
            this.userNameLabel.Location = new System.Drawing.Point(41, 47);
            this.userNameLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.userNameLabel.Name = "oAoNv3TL3awQPjsb6bV";
            this.userNameLabel.Size = new System.Drawing.Size(64, 17);
            this.userNameLabel.TabIndex = 0;
            this.userNameLabel.Text = "";
            // 
            // exitButton
            // 
            this.exitButton.Image = Resources.Exit;
            this.exitButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.exitButton.Location = new System.Drawing.Point(209, 171);
            this.exitButton.Margin = new System.Windows.Forms.Padding(4);
            this.exitButton.Name = "tEqOcqTzdSbu2XYFCwH";
            this.exitButton.Size = new System.Drawing.Size(100, 32);
            this.exitButton.TabIndex = 5;
            this.exitButton.Text = "";
            this.exitButton.UseVisualStyleBackColor = true;
            // 
            // loginButton
            // 
            this.loginButton.Image = Resources.Login;
            this.loginButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.loginButton.Location = new System.Drawing.Point(101, 171);
            this.loginButton.Margin = new System.Windows.Forms.Padding(4);
            this.loginButton.Name = "tEsVfiT8P9Az9Mtfqn7";
            this.loginButton.Size = new System.Drawing.Size(100, 32);
            this.loginButton.TabIndex = 4;
            this.loginButton.Text = "";
            this.loginButton.UseVisualStyleBackColor = true;
            // 
            // FBoxLogin
            // 
            this.AcceptButton = this.loginButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(413, 210);
            this.Controls.Add(this.exitButton);
            this.Controls.Add(this.loginButton);
            this.Controls.Add(this.userInfoGroupBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(componentResourceManager.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "XBmL731600";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Login";
            this.userInfoGroupBox.ResumeLayout(false);
            this.userInfoGroupBox.PerformLayout();
            this.ResumeLayout(false);
        }

        private void RegisterEvents()
        {
            this.loginButton.Click += new System.EventHandler(this.LoginButton_Click);
            this.clearLabel.Click += new System.EventHandler(this.ClearLabel_Click);
            this.Load += new System.EventHandler(this.FBoxLogin_Load);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.FBoxLogin_Closing);
            this.exitButton.Click += new System.EventHandler(this.ExitButton_Click);
            this.userNameComboBox.SelectedValueChanged += new System.EventHandler(this.UserNameComboBox_SelectedValueChanged);
            this.userNameComboBox.TextChanged += new System.EventHandler(this.UserNameComboBox_TextChanged);
            this.urlSettingsLabel.Click += new System.EventHandler(this.UrlSettingsLabel_Click);
        }

        private void UrlSettingsLabel_Click(object sender, EventArgs e)
        {
            new FrmUrlSettings().ShowDialog();
        }

        /// <summary>
        /// Nothing is cleared when the file is absent. Otherwise the file is deleted and the
        /// in-memory dictionary is emptied as well, so the next login writes a file holding only
        /// that account.
        /// </summary>
        private void ClearLabel_Click(object sender, System.EventArgs e)
        {
            if (!File.Exists(PathManager.UserInfoFile))
            {
                return;
            }
            File.Delete(PathManager.UserInfoFile);
            this.userNameComboBox.Items.Clear();
            this.userNameComboBox.Text = string.Empty;
            this.passwordTextBox.Clear();
            this.userInfos = new Dictionary<string, UserInfo>();
        }

        /// <summary>
        /// The token directory is created first. OpenOrCreate makes an empty file on first run, so
        /// deserialization is skipped and the form starts blank.
        /// </summary>
        private void FBoxLogin_Load(object sender, EventArgs e)
        {
            Directory.CreateDirectory(PathManager.RefreshTokenStorePath);
            using (FileStream fileStream = new FileStream(PathManager.UserInfoFile, FileMode.OpenOrCreate))
            {
                if (fileStream.Length > 0)
                {
                    BinaryFormatter binaryFormatter = new BinaryFormatter();
                    binaryFormatter.Binder = new UserInfoSerializationBinder();
                    // A file holding another type yields null here, and the handler returns before
                    // the title is set at the end.
                    this.userInfos = binaryFormatter.Deserialize(fileStream) as Dictionary<string, UserInfo>;
                    if (this.userInfos == null)
                    { return; }
                    foreach (UserInfo userInfo in this.userInfos.Values)
                    {
                        if (!string.IsNullOrEmpty(userInfo.UserName))
                        {
                            this.userNameComboBox.Items.Add(userInfo.UserName);
                        }
                    }

                    for (int i = 0; i < this.userInfos.Count; i++)
                    {
                        if (this.userNameComboBox.Text != string.Empty && this.userInfos.ContainsKey(this.userNameComboBox.Text))
                        {
                            this.passwordTextBox.Text = UserInfo.Unprotect(this.userInfos[this.userNameComboBox.Text].Password);
                        }
                    }
                }
            }
            // Fills the fields from the first entry the dictionary enumerates. Setting the combo
            // text raises TextChanged, which sets the password and the remember box before the
            // next line sets the password again.
            if (this.userInfos != null && this.userInfos.Any())
            {
                this.userNameComboBox.Text = this.userInfos.FirstOrDefault().Value.UserName;
                this.passwordTextBox.Text = UserInfo.Unprotect(this.userInfos.FirstOrDefault().Value.Password);
            }
            this.Text = NewLife.Configuration.Config.GetConfig<string>("LoginTitle", "Login");
        }

        /// <summary>
        /// An unsuccessful close by any route ends the message loop. After a successful login the
        /// form closes through DialogResult, this returns early, and the application keeps running.
        /// </summary>
        private void FBoxLogin_Closing(object sender, CancelEventArgs e)
        {
            if (this.loggedIn) { return; }
            Application.ExitThread();
            Application.Exit();
        }

        private void ExitButton_Click(object sender, System.EventArgs e)
        {
            Application.ExitThread();
            Application.Exit();
            this.Close();
        }

        /// <summary>
        /// The loop body depends only on the current text, so every pass gives the same result. An
        /// empty dictionary changes nothing. Example: typing "ab" when only "abc" is stored clears
        /// the password and unticks remember.
        /// </summary>
        private void UserNameComboBox_TextChanged(object sender, System.EventArgs e)
        {
            if (this.userInfos == null)
            {
                return;
            }
            for (int i = 0; i < this.userInfos.Count; i++)
            {
                if (this.userInfos.ContainsKey(this.userNameComboBox.Text) && this.userInfos[this.userNameComboBox.Text].Password != string.Empty)
                {
                    this.passwordTextBox.Text = UserInfo.Unprotect(this.userInfos[this.userNameComboBox.Text].Password);
                    this.rememberPasswordCheckBox.Checked = true;
                }
                else
                {
                    this.passwordTextBox.Text = string.Empty;
                    this.rememberPasswordCheckBox.Checked = false;
                }
            }
        }

        /// <summary>
        /// Rereads the file instead of using userInfos, so the password shown comes from the last
        /// saved state. When the combo text is empty, every pass is skipped.
        /// </summary>
        private void UserNameComboBox_SelectedValueChanged(object sender, System.EventArgs e)
        {
            using (FileStream fileStream = new FileStream(PathManager.UserInfoFile, FileMode.OpenOrCreate))
            {
                if (fileStream.Length > 0)
                {
                    BinaryFormatter binaryFormatter = new BinaryFormatter();
                    binaryFormatter.Binder = new UserInfoSerializationBinder();
                    this.userInfos = binaryFormatter.Deserialize(fileStream) as Dictionary<string, UserInfo>;
                    if (this.userInfos == null)
                    {
                        return;
                    }
                    for (int i = 0; i < this.userInfos.Count; i++)
                    {
                        if (this.userNameComboBox.Text == string.Empty) { continue; }
                        if (this.userInfos.ContainsKey(this.userNameComboBox.Text) && this.userInfos[this.userNameComboBox.Text].Password != string.Empty)
                        {
                            this.passwordTextBox.Text = UserInfo.Unprotect(this.userInfos[this.userNameComboBox.Text].Password);
                            this.rememberPasswordCheckBox.Checked = true;
                        }
                        else
                        {
                            this.passwordTextBox.Text = string.Empty;
                            this.rememberPasswordCheckBox.Checked = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks the user name before the password and returns the message key for the first empty
        /// field. On success the message stays empty.
        /// </summary>
        private bool ValidateInput(out string message)
        {
            message = "";
            if (this.userNameComboBox.Text.IsNullOrEmpty())
            {
                message = "vwasWWCJSk2qYAQegyQ";
                return false;
            }

            if (this.passwordTextBox.Text.IsNullOrEmpty())
            {
                message = "VlHMcgZYscZM0rPK9Qq";
                return false;
            }
            return true;
        }

        /// <summary>
        /// The credentials are copied into the shared event args before the token request. GetToken
        /// throws on failure, so the file, the registry and the event are all left untouched when
        /// it fails. A LoginFailedException shows its own message; any other exception shows a
        /// generic key.
        /// </summary>
        private void LoginButton_Click(object sender, System.EventArgs e)
        {
            if (!this.ValidateInput(out string text))
            {
                MessageBoxUtil.ShowMessageBoxInfo(text);
                return;
            }
            if (this.LoginStatueEvent == null)
            {
                return;
            }
            this.credentialEventArgs.UserName = this.userNameComboBox.Text;
            this.credentialEventArgs.Password = this.passwordTextBox.Text;
            try
            {
                this.credentialProvider = new DefaultCredentialProvider(this.clientId, this.userNameComboBox.Text, this.passwordTextBox.Text);
                this.credentialProvider.SetLoginType(LoginType.UserLogin);
                this.tokenManager = new TokenManager(this.credentialProvider);
                this.tokenManager.GetToken(string.Empty);
                UserInfo userInfo = new UserInfo();
                // FileMode.Create truncates the file, so the whole dictionary is rewritten.
                // Removing and then adding replaces an existing entry. An empty stored password is
                // later treated by TextChanged as no saved password.
                using (FileStream fileStream = new FileStream(PathManager.UserInfoFile, FileMode.Create))
                {
                    BinaryFormatter binaryFormatter = new BinaryFormatter();
                    userInfo.UserName = this.userNameComboBox.Text;
                    userInfo.Password = this.rememberPasswordCheckBox.Checked ? UserInfo.Protect(this.passwordTextBox.Text) : string.Empty;
                    if (this.userInfos.ContainsKey(userInfo.UserName))
                    {
                        this.userInfos.Remove(userInfo.UserName);
                    }
                    this.userInfos.Add(userInfo.UserName, userInfo);
                    binaryFormatter.Serialize(fileStream, this.userInfos);
                }
                // Writes the user name and the same protected-or-empty password value that was
                // just stored in the file.
                this.registerHelper.WriteRegistry("GeOkjD6ZT5yvT1QT1kI", "ncLZ8dSsVQSl1Gc6UUc", this.userNameComboBox.Text);
                this.registerHelper.WriteRegistry("GeOkjD6ZT5yvT1QT1kI", "g68nAteyz9fuid0SaQ5", userInfo.Password);
                // The event is raised before loggedIn is set. Setting DialogResult then closes the
                // modal dialog, and by the time Closing runs, loggedIn is already true.
                this.LoginStatueEvent?.Invoke(this.tokenManager, this.credentialProvider);
                this.loggedIn = true;
                this.DialogResult = DialogResult.OK;
            }
            catch (FBoxDataServer.CustomerException.LoginFailedException ex)
            {
                MessageBoxUtil.ShowMessageBoxInfo(ex.Message);
            }
            catch (System.Exception)
            {
                MessageBoxUtil.ShowMessageBoxInfo("ui_login_failed");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Resolves each type name recorded in the user file and throws SerializationException for
        /// any type outside the allowed set. That exception aborts Deserialize, and the load and
        /// selection handlers do not catch it.
        /// </summary>
        private sealed class UserInfoSerializationBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (type == null || !IsAllowed(type))
                {
                    throw new SerializationException("Unexpected type in user info file: " + typeName);
                }
                return type;
            }

            /// <summary>
            /// Arrays are judged by their element type. A generic type needs every argument
            /// allowed, then is itself checked below. Example: Dictionary&lt;string, UserInfo&gt;
            /// has allowed arguments (string, and UserInfo's own assembly), and its definition sits
            /// in the core assembly under System.Collections.Generic, so it passes.
            /// </summary>
            private static bool IsAllowed(Type type)
            {
                if (type.IsArray)
                {
                    return IsAllowed(type.GetElementType());
                }
                if (type.IsGenericType && !type.GetGenericArguments().All(IsAllowed))
                {
                    return false;
                }
                if (type.IsPrimitive || type == typeof(string) || type == typeof(DateTime))
                {
                    return true;
                }
                if (type.Assembly == typeof(UserInfo).Assembly)
                {
                    return true;
                }
                return type.Assembly == typeof(object).Assembly && type.Namespace == "System.Collections.Generic";
            }
        }
    }
}
