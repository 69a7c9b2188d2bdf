/*
 * Builds a diagnostics window with a systems panel on the left and a log on the right. The
 * constructor creates the controls, points NLog's rich-text targets at this form, and, when the
 * ShowSystemDiagnostics toggle is set, adds one row per discovered system. Each row's name label,
 * status label and button are handed to a SystemTransitionWatcher built by reflection for that
 * system's type. Two layout handlers then turn off form autosizing after the first form layout and
 * keep the minimum window size in step with the systems panel.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NLog.Windows.Forms;
using SOLBETEC.Service.Commands;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Systems;

namespace SOLBETEC.Service.UI
{
    // ReSharper disable once RedundantTypeArgumentsOfMethod
    internal sealed class DiagnosticsForm : Form
    {
        private IContainer? components;
        private RichTextBox logTextBox = null!;
        private TableLayoutPanel systemsTableLayoutPanel = null!;
        private SplitContainer splitContainer = null!;
        private CheckBox autoScrollLogCheckBox = null!;

        public DiagnosticsForm()
        {
            // Runs once, for the first layout of the form itself, and switches off autosizing.
            // From then on the user can resize the window and it never shrinks back.
            void OnLayout(object sender, LayoutEventArgs eventArgs)
            {
                if (!ReferenceEquals(eventArgs.AffectedControl, this)) return;

                Layout -= OnLayout;
                this.SuspendLayout();
                this.AutoSizeMode = AutoSizeMode.GrowOnly;
                this.AutoSize = false;
                this.ResumeLayout();
            }

            this.InitializeComponent();
            // Must run after InitializeComponent, so that the log box exists when NLog's rich-text
            // targets look up controls on this form.
            RichTextBoxTarget.ReInitializeAllTextboxes(this);

            // Applies the checkbox's designer default to the log box once, since CheckedChanged
            // does not fire for the initial value.
            this.autoScrollLogCheckBox_OnCheckedChanged(this.autoScrollLogCheckBox, EventArgs.Empty);

            // Collapsing Panel1 hides the whole systems side, so no rows are built when the toggle
            // is off.
            this.splitContainer.Panel1Collapsed = !LaunchArguments.Toggles[LaunchArguments.ToggleArgument.ShowSystemDiagnostics];
            if (LaunchArguments.Toggles[LaunchArguments.ToggleArgument.ShowSystemDiagnostics])
            {
                // Layout is suspended so that adding many rows triggers a single layout pass at
                // the matching ResumeLayout.
                this.systemsTableLayoutPanel.SuspendLayout();
                // Clears the designer's placeholder row, so row indices for the systems start at
                // zero.
                this.systemsTableLayoutPanel.RowCount = 0;
                this.systemsTableLayoutPanel.RowStyles.Clear();
                foreach (var system in DiscoverTypes.GetAllSystems())
                {
                    var nameLabel = new Label();
                    var statusLabel = new Label();
                    var button = new Button();

                    var systemType = system.GetType();
                    var baseType = systemType.BaseType;
                    while (baseType is not null && baseType.GetGenericTypeDefinition() != typeof(Systems.System<,,>)) baseType = baseType.BaseType;
                    // Example: a system Foo deriving from System<A, B, Foo> gives [A, B], and the
                    // Union below makes [A, B, Foo]. If no such base is found, baseType is null
                    // and the array is empty.
                    Type[] genericTypeArgs = baseType?.GenericTypeArguments.Take(2).ToArray() ?? Array.Empty<Type>();
                    // Union keeps the order of the two base arguments and puts the concrete system
                    // type last, matching the three type parameters of
                    // SystemTransitionWatcher<,,>.
                    var genericTypes = genericTypeArgs.Union(new[] { systemType }).ToArray();

                    var watcherType = typeof(SystemTransitionWatcher<,,>).MakeGenericType(genericTypes);
                    // The constructor is looked up by exact parameter types. If none matches, the
                    // null-conditional skips the call, so that system's row is added but left
                    // unbound.
                    _ = watcherType.GetConstructor(new[] { typeof(Systems.System<,,>).MakeGenericType(genericTypes), typeof(Control), typeof(Label), typeof(Button) })?.Invoke(new object[] { system, nameLabel, statusLabel, button });

                    // The row is added whether or not a watcher was created for it.
                    this.AddRow(nameLabel, statusLabel, button);
                }
                this.systemsTableLayoutPanel.ResumeLayout();
            }

            // Subscribed only after the rows are built, so OnLayout acts on a later form layout
            // that already sees all systems.
            this.Layout += OnLayout;
            // Reacts only to layouts of the split container itself, not to layouts raised by its
            // children.
            this.splitContainer.Layout += (_, args) =>
            {
                if (!ReferenceEquals(args.AffectedControl, this.splitContainer)) return;

                this.SuspendLayout();
                const int minimumWidthOffset = 150;
                try
                {
                    // Assigning a minimum size that does not fit the current splitter layout can
                    // throw. It is then left unchanged and the form minimum is computed from the
                    // old value.
                    this.splitContainer.Panel1MinSize = this.splitContainer.Panel1.PreferredSize.Width;
                }
                catch
                {
                    // Ignored
                }
                // Makes the window at least 150 px wider than the systems panel and 100 px taller
                // than the systems table.
                this.MinimumSize = new Size(this.splitContainer.Panel1MinSize + minimumWidthOffset, this.systemsTableLayoutPanel.PreferredSize.Height + 100);
                this.ResumeLayout();
            };
        }

        /// <summary>
        /// Appends one auto-sized row and puts the controls in columns 0 to 2. The labels stay
        /// left-aligned and vertically centred, while the button is anchored on all four sides and
        /// stretches to fill its cell.
        /// </summary>
        private void AddRow(Label nameLabel, Label statusLabel, Button button)
        {
            this.systemsTableLayoutPanel.RowCount++;
            this.systemsTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            nameLabel.TextAlign = ContentAlignment.MiddleLeft;
            statusLabel.TextAlign = ContentAlignment.MiddleLeft;

            nameLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            statusLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            button.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            nameLabel.AutoSize = true;
            statusLabel.AutoSize = true;
            button.AutoSize = true;

            // The row count was incremented above, so the last index is the new row.
            var row = this.systemsTableLayoutPanel.RowCount - 1;
            this.systemsTableLayoutPanel.Controls.Add(nameLabel, 0, row);
            this.systemsTableLayoutPanel.Controls.Add(statusLabel, 1, row);
            this.systemsTableLayoutPanel.Controls.Add(button, 2, row);
        }

        /// <summary>
        /// Also called directly from the constructor, so the sender must be the checkbox. The log
        /// box is disabled while the box is checked and enabled when it is unchecked.
        /// </summary>
        private void autoScrollLogCheckBox_OnCheckedChanged(object sender, EventArgs eventArgs)
        {
            var isChecked = ((CheckBox) sender).Checked;
            this.logTextBox.Enabled = !isChecked;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components is not null)) this.components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Panel1 of the split container holds the systems group box and its table. Panel2 holds
        /// the checkbox in row 0 and the log box in row 2, which takes all the remaining height.
        /// The checkbox starts checked, and its CheckedChanged handler is wired here.
        /// </summary>
        private void InitializeComponent()
        {
            GroupBox systemsGroupBox;
            TableLayoutPanel systemsLayoutPanel;
            TableLayoutPanel logLayoutPanel;
            Panel logPanel;
            var resources = new ComponentResourceManager(typeof(DiagnosticsForm));
            this.systemsTableLayoutPanel = new TableLayoutPanel();
            this.autoScrollLogCheckBox = new CheckBox();
            this.logTextBox = new RichTextBox();
            this.splitContainer = new SplitContainer();
            systemsGroupBox = new GroupBox();
            systemsLayoutPanel = new TableLayoutPanel();
            logLayoutPanel = new TableLayoutPanel();
            logPanel = new Panel();
            systemsGroupBox.SuspendLayout();
            systemsLayoutPanel.SuspendLayout();
            logLayoutPanel.SuspendLayout();
            logPanel.SuspendLayout();
            ((ISupportInitialize) this.splitContainer).BeginInit();
            this.splitContainer.Panel1.SuspendLayout();
            this.splitContainer.Panel2.SuspendLayout();
            this.splitContainer.SuspendLayout();
            this.SuspendLayout();
            //
            // groupBox1
            //
            systemsGroupBox.AutoSize = true;
            systemsGroupBox.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            systemsGroupBox.Controls.Add(this.systemsTableLayoutPanel);
            systemsGroupBox.Dock = DockStyle.Fill;
            systemsGroupBox.Location = new Point(3, 3);
            systemsGroupBox.Name = "groupBox1";
            systemsGroupBox.Size = new Size(314, 19);
            systemsGroupBox.TabIndex = 0;
            systemsGroupBox.TabStop = false;
            systemsGroupBox.Text = "Systems";
            //
            // systemsTableLayoutPanel
            //
            this.systemsTableLayoutPanel.AutoSize = true;
            this.systemsTableLayoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.systemsTableLayoutPanel.ColumnCount = 3;
            this.systemsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.systemsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.systemsTableLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            this.systemsTableLayoutPanel.Dock = DockStyle.Fill;
            this.systemsTableLayoutPanel.Location = new Point(3, 16);
            this.systemsTableLayoutPanel.Name = "systemsTableLayoutPanel";
            this.systemsTableLayoutPanel.RowCount = 1;
            this.systemsTableLayoutPanel.RowStyles.Add(new RowStyle());
            this.systemsTableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 1F));
            this.systemsTableLayoutPanel.Size = new Size(308, 0);
            this.systemsTableLayoutPanel.TabIndex = 0;
            //
            // tableLayoutPanel1
            //
            systemsLayoutPanel.AutoSize = true;
            systemsLayoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            systemsLayoutPanel.ColumnCount = 1;
            systemsLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            systemsLayoutPanel.Controls.Add(systemsGroupBox, 0, 0);
            systemsLayoutPanel.Dock = DockStyle.Fill;
            systemsLayoutPanel.Location = new Point(0, 0);
            systemsLayoutPanel.Name = "tableLayoutPanel1";
            systemsLayoutPanel.RowCount = 2;
            systemsLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            systemsLayoutPanel.RowStyles.Add(new RowStyle());
            systemsLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            systemsLayoutPanel.Size = new Size(320, 596);
            systemsLayoutPanel.TabIndex = 2;
            //
            // autoScrollLogCheckBox
            //
            this.autoScrollLogCheckBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.autoScrollLogCheckBox.AutoSize = true;
            this.autoScrollLogCheckBox.Checked = true;
            this.autoScrollLogCheckBox.CheckState = CheckState.Checked;
            this.autoScrollLogCheckBox.Location = new Point(3, 3);
            this.autoScrollLogCheckBox.Name = "autoScrollLogCheckBox";
            this.autoScrollLogCheckBox.Size = new Size(559, 17);
            this.autoScrollLogCheckBox.TabIndex = 2;
            this.autoScrollLogCheckBox.Text = "Auto-Scroll Log";
            this.autoScrollLogCheckBox.UseVisualStyleBackColor = true;
            this.autoScrollLogCheckBox.CheckedChanged += this.autoScrollLogCheckBox_OnCheckedChanged;
            //
            // tableLayoutPanel2
            //
            logLayoutPanel.AutoSize = true;
            logLayoutPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            logLayoutPanel.ColumnCount = 1;
            logLayoutPanel.ColumnStyles.Add(new ColumnStyle());
            logLayoutPanel.Controls.Add(this.autoScrollLogCheckBox, 0, 0);
            logLayoutPanel.Controls.Add(logPanel, 0, 2);
            logLayoutPanel.Dock = DockStyle.Fill;
            logLayoutPanel.Location = new Point(0, 0);
            logLayoutPanel.Name = "tableLayoutPanel2";
            logLayoutPanel.RowCount = 3;
            logLayoutPanel.RowStyles.Add(new RowStyle());
            logLayoutPanel.RowStyles.Add(new RowStyle());
            logLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            logLayoutPanel.Size = new Size(565, 596);
            logLayoutPanel.TabIndex = 3;
            //
            // panel1
            //
            logPanel.AutoSize = true;
            logPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            logPanel.Controls.Add(this.logTextBox);
            logPanel.Dock = DockStyle.Fill;
            logPanel.Location = new Point(3, 26);
            logPanel.Name = "panel1";
            logPanel.Size = new Size(559, 567);
            logPanel.TabIndex = 3;
            //
            // logTextBox
            //
            this.logTextBox.BackColor = SystemColors.Control;
            this.logTextBox.DetectUrls = false;
            this.logTextBox.Dock = DockStyle.Fill;
            this.logTextBox.Font = new Font("Consolas", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.logTextBox.Location = new Point(0, 0);
            this.logTextBox.Name = "logTextBox";
            this.logTextBox.ReadOnly = true;
            this.logTextBox.Size = new Size(559, 567);
            this.logTextBox.TabIndex = 1;
            this.logTextBox.Text = "";
            //
            // splitContainer
            //
            this.splitContainer.Dock = DockStyle.Fill;
            this.splitContainer.FixedPanel = FixedPanel.Panel1;
            this.splitContainer.IsSplitterFixed = true;
            this.splitContainer.Location = new Point(0, 0);
            this.splitContainer.Name = "splitContainer";
            this.splitContainer.Panel1.Controls.Add(systemsLayoutPanel);
            this.splitContainer.Panel1MinSize = 320;
            this.splitContainer.Panel2.Controls.Add(logLayoutPanel);
            this.splitContainer.Panel2MinSize = 200;
            this.splitContainer.Size = new Size(889, 596);
            this.splitContainer.SplitterDistance = 440; // Mono does not move the splitter when Panel1MinSize grows.
            this.splitContainer.TabIndex = 2;
            //
            // DiagnosticsForm
            //
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.AutoSize = false; // Mono sizes an auto-sized form without its docked children, to 1x1.
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.ClientSize = new Size(889, 596);
            this.Controls.Add(this.splitContainer);
            this.Icon = (Icon) resources.GetObject("$this.Icon");
            this.Name = "DiagnosticsForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Diagnostics";
            systemsGroupBox.ResumeLayout(false);
            systemsGroupBox.PerformLayout();
            systemsLayoutPanel.ResumeLayout(false);
            systemsLayoutPanel.PerformLayout();
            logLayoutPanel.ResumeLayout(false);
            logLayoutPanel.PerformLayout();
            logPanel.ResumeLayout(false);
            this.splitContainer.Panel1.ResumeLayout(false);
            this.splitContainer.Panel1.PerformLayout();
            this.splitContainer.Panel2.ResumeLayout(false);
            this.splitContainer.Panel2.PerformLayout();
            ((ISupportInitialize) this.splitContainer).EndInit();
            this.splitContainer.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
