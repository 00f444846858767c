using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CalibrationLibrary;

namespace CalibrationApplication
{
    /// <summary>
    /// Table window that collects frequency (MHz) or power points and hands them back to the wizard
    /// through AssignTableEvent.
    /// </summary>
    public class ExternalInputTable : Form
    {
        #region Transfer of User-Entered Data to ProcessStep Repeated Cal Points

        // Customize an event and delegate to permit the transfer of
        // user-entered data to the ProcessStep method of p23_RepeatedCalPoints
        // This basic approach was described in a Codeguru article on
        // Inter-Form communication using events in Visual C#.

        // Normally this type of event does not have a return value so we
        // use the void  keyword.

        public delegate void AssignTableDelegate(TableType ttype, double[] dataPoints);

        // We use the event keyword to define the event variable, and also
        // associate it with its delegate.

        public event AssignTableDelegate AssignTableEvent;

        #endregion //Transfer of User-Entered Data to ProcessStep Repeated Cal Points

        private IContainer components = null;
        private DataGridView dataGridView1;
        private Button btnCancel;
        private Button btnApply;
        private DataGridViewTextBoxColumn clmnFrequency;
        private MenuStrip menuStrip1;
        private OpenFileDialog openFileDialog1;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem loadFrequenciesToolStripMenuItem;
        private ToolStripMenuItem saveFrequenciesToolStripMenuItem;
        private ToolStripMenuItem exitToolStripMenuItem;
        private ToolStripMenuItem tableToolStripMenuItem;
        private ToolStripMenuItem clearToolStripMenuItem;
        private ToolStripMenuItem resetToInitialListToolStripMenuItem;
        private ToolStripMenuItem toolStripMenuItem1;

        private TableType currentTtype;
        private double[] allData;

        /// <summary>
        /// Used as the starting folder when loading a file.
        /// </summary>
        string ApplicationPath = Application.StartupPath;

        public ExternalInputTable()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            DataGridViewCellStyle headerCellStyle = new DataGridViewCellStyle();
            this.dataGridView1 = new DataGridView();
            this.clmnFrequency = new DataGridViewTextBoxColumn();
            this.btnCancel = new Button();
            this.btnApply = new Button();
            this.menuStrip1 = new MenuStrip();
            this.fileToolStripMenuItem = new ToolStripMenuItem();
            this.loadFrequenciesToolStripMenuItem = new ToolStripMenuItem();
            this.saveFrequenciesToolStripMenuItem = new ToolStripMenuItem();
            this.exitToolStripMenuItem = new ToolStripMenuItem();
            this.tableToolStripMenuItem = new ToolStripMenuItem();
            this.clearToolStripMenuItem = new ToolStripMenuItem();
            this.resetToInitialListToolStripMenuItem = new ToolStripMenuItem();
            this.openFileDialog1 = new OpenFileDialog();
            this.toolStripMenuItem1 = new ToolStripMenuItem();
            ((ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // dataGridView1
            // 
            this.dataGridView1.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            headerCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            headerCellStyle.BackColor = SystemColors.Control;
            headerCellStyle.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            headerCellStyle.ForeColor = SystemColors.WindowText;
            headerCellStyle.SelectionBackColor = SystemColors.Highlight;
            headerCellStyle.SelectionForeColor = SystemColors.HighlightText;
            headerCellStyle.WrapMode = DataGridViewTriState.True;
            this.dataGridView1.ColumnHeadersDefaultCellStyle = headerCellStyle;
            this.dataGridView1.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            this.dataGridView1.Columns.AddRange(new DataGridViewColumn[] {
            this.clmnFrequency});
            this.dataGridView1.Location = new Point(12, 36);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.Sunken;
            this.dataGridView1.RowHeadersVisible = false;
            this.dataGridView1.RowHeadersWidth = 30;
            this.dataGridView1.ScrollBars = ScrollBars.Vertical;
            this.dataGridView1.Size = new Size(154, 321);
            this.dataGridView1.TabIndex = 0;
            // 
            // clmnFrequency
            // 
            this.clmnFrequency.HeaderText = "Frequency (MHz)";
            this.clmnFrequency.Name = "clmnFrequency";
            this.clmnFrequency.Width = 150;
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new Point(12, 374);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // btnApply
            // 
            this.btnApply.Location = new Point(93, 374);
            this.btnApply.Name = "btnApply";
            this.btnApply.Size = new Size(75, 23);
            this.btnApply.TabIndex = 4;
            this.btnApply.Text = "Apply";
            this.btnApply.UseVisualStyleBackColor = true;
            this.btnApply.Click += new EventHandler(this.btnApply_Click);
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.tableToolStripMenuItem,
            this.toolStripMenuItem1});
            this.menuStrip1.Location = new Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new Size(178, 24);
            this.menuStrip1.TabIndex = 5;
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.loadFrequenciesToolStripMenuItem,
            this.saveFrequenciesToolStripMenuItem,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new Size(35, 20);
            this.fileToolStripMenuItem.Text = "File";
            // 
            // loadFrequenciesToolStripMenuItem
            // 
            this.loadFrequenciesToolStripMenuItem.Name = "loadFrequenciesToolStripMenuItem";
            this.loadFrequenciesToolStripMenuItem.Size = new Size(170, 22);
            this.loadFrequenciesToolStripMenuItem.Text = "Load Frequencies";
            this.loadFrequenciesToolStripMenuItem.Click += new EventHandler(this.loadFrequenciesToolStripMenuItem_Click);
            // 
            // saveFrequenciesToolStripMenuItem
            // 
            this.saveFrequenciesToolStripMenuItem.Name = "saveFrequenciesToolStripMenuItem";
            this.saveFrequenciesToolStripMenuItem.Size = new Size(170, 22);
            this.saveFrequenciesToolStripMenuItem.Text = "Save Frequencies";
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new Size(170, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            // 
            // tableToolStripMenuItem
            // 
            this.tableToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
            this.clearToolStripMenuItem,
            this.resetToInitialListToolStripMenuItem});
            this.tableToolStripMenuItem.Name = "tableToolStripMenuItem";
            this.tableToolStripMenuItem.Size = new Size(45, 20);
            this.tableToolStripMenuItem.Text = "Table";
            // 
            // clearToolStripMenuItem
            // 
            this.clearToolStripMenuItem.Name = "clearToolStripMenuItem";
            this.clearToolStripMenuItem.Size = new Size(174, 22);
            this.clearToolStripMenuItem.Text = "Clear";
            this.clearToolStripMenuItem.Click += new EventHandler(this.clearToolStripMenuItem_Click);
            // 
            // resetToInitialListToolStripMenuItem
            // 
            this.resetToInitialListToolStripMenuItem.Name = "resetToInitialListToolStripMenuItem";
            this.resetToInitialListToolStripMenuItem.Size = new Size(174, 22);
            this.resetToInitialListToolStripMenuItem.Text = "Reset to Initial List";
            this.resetToInitialListToolStripMenuItem.Click += new EventHandler(this.resetToInitialListToolStripMenuItem_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            this.openFileDialog1.FileOk += new CancelEventHandler(this.openFileDialog1_FileOk);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new Size(12, 20);
            // 
            // ExternalInputTable
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(178, 402);
            this.ControlBox = false;
            this.Controls.Add(this.btnApply);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.dataGridView1);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "ExternalInputTable";
            this.Text = "FrequencyTable";
            ((ISupportInitialize)(this.dataGridView1)).EndInit();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Populate the data grid with a list of initial data values.  This 
        /// is useful if the user wants to quickly discard their personal
        /// modifications to the list and start over with a consistent set of
        /// data points
        /// </summary>
        public void InitialFreqList()
        {
            // Gives 2, 50, 100 up to 3000, which is 61 rows in all. The first row is 2 rather than
            // 0.
            int lineStart_FreqStepSize_MHz = 50;
            int maxFreqPoints = 61;

            dataGridView1.Rows.Clear();
            dataGridView1.Rows.Add("2");
            for (int i = 1; i < maxFreqPoints; i++)
            {
                dataGridView1.Rows.Add(Convert.ToString((i) * (lineStart_FreqStepSize_MHz)));
            }
            // Apply reports this table kind, and file loading uses it to pick units, so it must be
            // set whenever the list is filled.
            this.currentTtype = TableType.TableFreq;
        }

        /// <summary>
        /// Populate the data grid with a list of initial power values.  This 
        /// is useful if the user wants to quickly discard their personal
        /// modifications to the list and start over with a consistent set of
        /// data points
        /// </summary>
        public void InitialPowerList()
        {
            // max one power point here
            dataGridView1.Rows.Clear();
            dataGridView1.Rows.Add("0");
            // Power mode also makes file loading keep values unscaled.
            this.currentTtype = TableType.TablePower;
        }
        /// <summary>
        /// Hide this form when the user clicks the Cancel button
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Hide();
        }

        /// <summary>
        /// Hide this form when the user clicks the Apply button
        /// Also, fire off the AssignTable method of Main with our public
        /// data points array as an argument.  Main will gracefully handle
        /// invalid formatting (such as empty rows)
        /// </summary>
        private void btnApply_Click(object sender, EventArgs e)
        {
            // The event is raised only after every row parses, so the wizard always gets a
            // complete array.
            if (!ValidateFrequencyEntries())
            {
                MessageBox.Show("Error in Table. Please revise");
                return;
            }
            // allData holds exactly the rows entered, in grid order.
            AssignTableEvent(currentTtype,  allData);
            this.Hide();
        }

        /// <summary>
        /// Validate the contents of the data entered by the user
        /// </summary>
        private bool ValidateFrequencyEntries()
        {
            int i, nRowsEntered;
            bool returnValue;

            returnValue = false;
            // The grid keeps a blank new-row at the bottom, so it is left out. For example, 61
            // values give Count 62.
            nRowsEntered = dataGridView1.Rows.Count - 1;

            try
            {
                // Any other table kind is sent to the catch, so it fails validation like a parse
                // error.
                if(this.currentTtype != TableType.TableFreq &&
                    this.currentTtype != TableType.TablePower)

                {
                    throw new Exception(); 
                }
                allData = new double[nRowsEntered];

                for (i = 0; i < nRowsEntered; i++)
                {
                    // An untouched or emptied cell holds null, which makes the parse throw. One
                    // bad row rejects the whole table.
                    allData[i] = double.Parse((string)dataGridView1.Rows[i].Cells[0].Value);
                }
                returnValue = true;
            }
            catch
            {
                // The array is dropped on failure so that no partial list is ever kept.
                allData = null;
                returnValue = false;
            }
            return returnValue;
        }

        /// <summary>
        /// A Clear command for the data grid
        /// </summary>
        private void clearToolStripMenuItem_Click(object sender, EventArgs e)
        {
            dataGridView1.Rows.Clear();
        }

        /// <summary>
        /// A command to refresh the data grid with a predefined list
        /// </summary>
        private void resetToInitialListToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // This always restores the frequency list and switches the table to frequency mode.
            InitialFreqList();
        }

        private void loadFrequenciesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Only text files are offered: each line is read as text.
            openFileDialog1.Filter = "CSV files (*.csv)|*.csv";

            openFileDialog1.InitialDirectory = ApplicationPath;

            openFileDialog1.Title = @"Select a file";

            openFileDialog1.ShowDialog();
        }

        /// <summary>
        /// Runs only when the user confirms a file. Blank lines are skipped, and each other line
        /// gives the number in its first comma-separated field. A file with a line whose first
        /// field is not a number is refused with a message, and the grid keeps its rows.
        /// </summary>
        private void openFileDialog1_FileOk(object sender, CancelEventArgs e)
        {
            string filePath = openFileDialog1.FileName;
            List<string> rows = new List<string>();
            
            // Frequencies in the file are in Hz and are shown in MHz. For example, 2500000000
            // becomes 2500.
            double dataPointUnits = 1E6;  // assume frequency, MHz is default

            // match the parsed text to the correct table 
            if (this.currentTtype == TableType.TablePower)
                dataPointUnits = 1;


            // The reader is closed also when a line is refused.
            using (StreamReader sr = new StreamReader(filePath))
            {
                while (!sr.EndOfStream)
                {
                    string line = sr.ReadLine();
                    double res;
                    if (line.Trim().Length == 0)
                    {
                        continue;
                    }
                    if (!double.TryParse(line.Split(',')[0], out res))
                    {
                        MessageBox.Show("Not a number in " + filePath + ": " + line);
                        e.Cancel = true;
                        return;
                    }
                    // The value is stored as text, the same way typed entries are, so validation
                    // reads both alike.
                    rows.Add((res / (dataPointUnits)).ToString());
                }
            }

            // Rows from the file replace the grid contents rather than adding to them.
            dataGridView1.Rows.Clear();
            foreach (string row in rows)
            {
                dataGridView1.Rows.Add(row);
            }
        }
    }
}
