/*
 * A Windows Forms dialog that edits a SampleBrowserParam. LoadParam copies the query into the
 * controls, WriteParam copies the controls back, and InitDerivedBrowserParam adds either the
 * picked AnalysisNo values or, in monitor mode, the column filters. Browse writes the query into
 * mSmplParam and then asks the BSTier for browser data; the first browse saves the query to a
 * memory stream. OK writes everything and marks it kept; any other close after a browse restores
 * the saved query and sample IDs.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using Sherpa;
using Sherpa.BSTierInterface;
using Sherpa.DataTierInterface;
using Sherpa.SherpaBSTier;
using Topos.ToposExceptions;

namespace LorraRio.Data
{
    /// <summary>
    /// The steps of the query dialog, in the order the user follows them.
    /// </summary>
    public enum BrowserWizardInstruct
    {
        BC_Dates,
        BC_Criteria,
        BC_Browse,
        BC_Records,
        BC_Ok
    }

    /// <summary>
    /// Query dialog of a Sample: edits its SampleBrowserParam, browses the samples it finds and picks records;
    /// in monitor mode it edits the monitor's column filters instead of picking records.
    /// </summary>
    public class SampleBrowserDlg : Form, IBSTierSetup
    {
        /// <summary>
        /// Indexed by BrowserWizardInstruct value, so the order and count of these texts must match
        /// the enum's five members.
        /// </summary>
        static readonly string[] mWizardTexts = {
            "Choose the dates: the last days, the last weeks or a range.",
            "Restrict the query by methods, qualities (name:vversion) and sample statuses.",
            "Press Browse to see the samples the query finds.",
            "Select the records to load; none selected loads all browsed.",
            "Press OK to keep the query." };

        BSTier mBSTier;
        SampleBrowserParam mSmplParam;
        ColFilterList mFilterList;
        /// <summary>
        /// Holds enum values as boxed ints; RemoveWizardInstruct removes by value, and
        /// ShowWizardInstructs numbers whatever is left.
        /// </summary>
        ArrayList mWizardInstructs = new ArrayList();
        bool mMonitorMode;
        /// <summary>
        /// Set only by OK, and set before the form closes, so OnFormClosed knows not to restore the
        /// snapshot.
        /// </summary>
        bool mParamWritten;
        /// <summary>
        /// The query as it stood before the first browse; it stays null until then, and later
        /// browses keep that first snapshot.
        /// </summary>
        MemoryStream mSavedParam;
        ArrayList mSavedSampleIDs;

        private System.ComponentModel.Container components = null;
        private GroupBox groupDates;
        private RadioButton radioDays;
        private RadioButton radioWeeks;
        private RadioButton radioRange;
        private NumericUpDown numericDays;
        private NumericUpDown numericWeeks;
        private DateTimePicker dateStart;
        private DateTimePicker dateEnd;
        private Label labelMethods;
        private TextBox textMethods;
        private Label labelQualities;
        private TextBox textQualities;
        private Label labelStatus;
        private CheckedListBox listStatus;
        private ListBox listInstructions;
        private CheckBox checkSinglesAsSamples;
        private CheckBox checkSinglesAsRepeats;
        private CheckBox checkStats;
        private Button buttonBrowse;
        private DataGridView gridRecords;
        private Label labelFilters;
        private DataGridView gridFilters;
        private Button buttonOK;
        private Button buttonCancel;

        public SampleBrowserDlg()
        {
            this.InitializeComponent();

            foreach (int instruct in Enum.GetValues(typeof(BrowserWizardInstruct)))
                mWizardInstructs.Add(instruct);
            ShowWizardInstructs();

            // The status list is filled in enum order with DiaUtils text, and LoadParam and
            // WriteParam match statuses by that same text.
            foreach (int status in Enum.GetValues(typeof(DataDef.SmplStatus)))
                this.listStatus.Items.Add(DiaUtils.SmplStatusToString(status));
        }

        public SampleBrowserDlg(BSTier bsTier, ISetupParams smplParam) : this()
        {
            mBSTier = bsTier;
            mSmplParam = (SampleBrowserParam) smplParam;
            // LoadParam relies on the status items that the chained constructor has already added.
            LoadParam(mSmplParam);
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// The DataSet of the last browse, null before one.
        /// </summary>
        protected DataSet DataSetRef { get; private set; }

        /// <summary>
        /// The column filters that the dialog edits in monitor mode.
        /// </summary>
        public ColFilterList FilterList
        {
            get { return mFilterList; }
            set
            {
                mFilterList = value;
                this.gridFilters.Rows.Clear();
                // A null list just leaves the grid empty; rows are read by index through ColName
                // and Condition.
                for (int i = 0; mFilterList != null && i < mFilterList.Count; i++)
                    this.gridFilters.Rows.Add(mFilterList.ColName(i), mFilterList.Condition(i));
            }
        }

        /// <summary>
        /// Monitor mode: no record selection; the column filters are edited, on the columns given (null: any).
        /// </summary>
        public void InitMonitorMode(ArrayList colNames)
        {
            mMonitorMode = true;
            // With column names, the first filter column becomes a combo box offering only those
            // names, under the same header; with null, the free-text column stays.
            if (colNames != null)
            {
                DataGridViewComboBoxColumn column = new DataGridViewComboBoxColumn();
                column.HeaderText = this.gridFilters.Columns[0].HeaderText;
                column.Items.AddRange(colNames.ToArray());
                this.gridFilters.Columns.RemoveAt(0);
                this.gridFilters.Columns.Insert(0, column);
            }
            this.labelFilters.Visible = true;
            this.gridFilters.Visible = true;
        }

        public void RemoveWizardInstruct(int instruct)
        {
            mWizardInstructs.Remove(instruct);
            ShowWizardInstructs();
        }

        private void ShowWizardInstructs()
        {
            this.listInstructions.Items.Clear();
            foreach (int instruct in mWizardInstructs)
                this.listInstructions.Items.Add((this.listInstructions.Items.Count + 1) + ". " + mWizardTexts[instruct]);
        }

        private void LoadParam(SampleBrowserParam param)
        {
            DateTimeParams dates = param.RefDateTimeParams;
            // An unknown DateSelectType leaves no radio button checked, and WriteParam then writes
            // "Days".
            this.radioDays.Checked = dates.DateSelectType == "Days";
            this.radioWeeks.Checked = dates.DateSelectType == "Weeks";
            this.radioRange.Checked = dates.DateSelectType == "Range";
            // Setting Value throws if it lies outside the controls' ranges (0 to 3650 days, 0 to
            // 520 weeks).
            this.numericDays.Value = dates.DaysSelected;
            this.numericWeeks.Value = dates.WeeksSelected;
            this.dateStart.Value = dates.StartDate;
            this.dateEnd.Value = dates.EndDate;

            this.textMethods.Lines = param.MethodPropList();
            this.textQualities.Lines = param.QualityPropList();
            ArrayList statuses = new ArrayList(param.SmplStatusPropList());
            // A status is checked when its text appears in the param's status list.
            for (int i = 0; i < this.listStatus.Items.Count; i++)
                this.listStatus.SetItemChecked(i, statuses.Contains(this.listStatus.Items[i]));

            this.checkSinglesAsSamples.Checked = param.GetSinglesAsSamples;
            this.checkSinglesAsRepeats.Checked = param.GetSinglesAsRepeats;
            this.checkStats.Checked = param.GetStats;
        }

        /// <summary>
        /// Writes the query as edited, the part common to all modes.
        /// </summary>
        private void WriteParam()
        {
            DateTimeParams dates = mSmplParam.RefDateTimeParams;
            // Weeks wins over Range, and Days is the default when neither is checked.
            dates.DateSelectType = this.radioWeeks.Checked ? "Weeks" : this.radioRange.Checked ? "Range" : "Days";
            dates.DaysSelected = (int) this.numericDays.Value;
            dates.WeeksSelected = (int) this.numericWeeks.Value;
            dates.StartDate = this.dateStart.Value.Date;
            // A picked end day becomes 23:59:59 of that day, so the whole day falls in the range;
            // the start is cut to midnight.
            dates.EndDate = this.dateEnd.Value.Date.AddDays(1).AddSeconds(-1);
            mSmplParam.InitStartEndDates();

            mSmplParam.MethodPropClear();
            // Each line is trimmed and blank lines are skipped; qualities below follow the same
            // rule.
            foreach (string method in this.textMethods.Lines)
            {
                if (method.Trim().Length > 0)
                    mSmplParam.MethodPropAdd(method.Trim());
            }
            mSmplParam.QualityPropClear();
            foreach (string quality in this.textQualities.Lines)
            {
                if (quality.Trim().Length > 0)
                    mSmplParam.QualityPropAdd(quality.Trim());
            }
            mSmplParam.SmplStatusPropClear();
            foreach (string status in this.listStatus.CheckedItems)
                mSmplParam.SmplStatusPropAdd(status);

            mSmplParam.GetSinglesAsSamples = this.checkSinglesAsSamples.Checked;
            mSmplParam.GetSinglesAsRepeats = this.checkSinglesAsRepeats.Checked;
            mSmplParam.GetStats = this.checkStats.Checked;
        }

        /// <summary>
        /// Writes the part of the query that depends on the mode: the records picked, or the column filters.
        /// </summary>
        protected virtual void InitDerivedBrowserParam()
        {
            if (mMonitorMode)
            {
                // The list is rebuilt from the grid, skipping the new row and rows with no column;
                // an empty condition cell becomes "" through Convert.ToString.
                mFilterList.Clear();
                foreach (DataGridViewRow row in this.gridFilters.Rows)
                {
                    if (!row.IsNewRow && row.Cells[0].Value != null)
                        mFilterList.Add(Convert.ToString(row.Cells[0].Value), Convert.ToString(row.Cells[1].Value));
                }
            }
            else if (DataSetRef != null)
            {
                ArrayList ids = new ArrayList();
                // Takes the selected rows, or every row when none is selected, and needs an
                // AnalysisNo column. Without a browse, SampleIDs is left as it was.
                foreach (DataGridViewRow row in this.gridRecords.SelectedRows.Count > 0
                    ? (IList) this.gridRecords.SelectedRows : this.gridRecords.Rows)
                    ids.Add(row.Cells["AnalysisNo"].Value);
                ids.Sort();
                mSmplParam.SampleIDs = ids;
            }
        }

        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            // The snapshot is taken only once, before WriteParam changes anything; the IDs are
            // copied so the restore does not share the list.
            if (mSavedParam == null)
            {
                mSavedParam = new MemoryStream();
                mSmplParam.Save(mSavedParam);
                mSavedSampleIDs = (ArrayList) mSmplParam.SampleIDs.Clone();
            }
            WriteParam();
            try
            {
                // If this fails, the message box is shown and the grid keeps the previous browse.
                DataSetRef = mBSTier.GetBrowserData();
            }
            catch (BSTierException ex)
            {
                MessageBox.Show(this, ex.Message + "\n" + ex.InnerException.Message, this.Text);
                return;
            }
            this.gridRecords.DataSource = DataSetRef.Tables["Samples"];
            // The selection is cleared so that OK without picking anything loads every browsed
            // row.
            this.gridRecords.ClearSelection();
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // The common query is written before the mode-dependent part, and mParamWritten is set
            // before Close.
            WriteParam();
            mParamWritten = true;
            this.DialogResult = DialogResult.OK;
            InitDerivedBrowserParam();
            this.Close();
        }

        /// <summary>
        /// Closed without OK after a browse: the query is put back as it was.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (!mParamWritten && mSavedParam != null)
            {
                // The stream is rewound before it is read. LoadParam puts the snapshot into the
                // controls, and WriteParam copies it back into the same mSmplParam object, which
                // is then given the saved IDs.
                mSavedParam.Position = 0;
                LoadParam((SampleBrowserParam) new BinaryFormatter().Deserialize(mSavedParam));
                WriteParam();
                mSmplParam.SampleIDs = mSavedSampleIDs;
            }
            base.OnFormClosed(e);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupDates = new GroupBox();
            this.radioDays = new RadioButton();
            this.radioWeeks = new RadioButton();
            this.radioRange = new RadioButton();
            this.numericDays = new NumericUpDown();
            this.numericWeeks = new NumericUpDown();
            this.dateStart = new DateTimePicker();
            this.dateEnd = new DateTimePicker();
            this.labelMethods = new Label();
            this.textMethods = new TextBox();
            this.labelQualities = new Label();
            this.textQualities = new TextBox();
            this.labelStatus = new Label();
            this.listStatus = new CheckedListBox();
            this.listInstructions = new ListBox();
            this.checkSinglesAsSamples = new CheckBox();
            this.checkSinglesAsRepeats = new CheckBox();
            this.checkStats = new CheckBox();
            this.buttonBrowse = new Button();
            this.gridRecords = new DataGridView();
            this.labelFilters = new Label();
            this.gridFilters = new DataGridView();
            this.buttonOK = new Button();
            this.buttonCancel = new Button();
            // 
            // groupDates
            // 
            this.groupDates.Controls.AddRange(new Control[] { this.radioDays, this.numericDays, this.radioWeeks,
                this.numericWeeks, this.radioRange, this.dateStart, this.dateEnd });
            this.groupDates.Location = new Point(8, 8);
            this.groupDates.Name = "groupDates";
            this.groupDates.Size = new Size(250, 128);
            this.groupDates.Text = "Dates";
            this.radioDays.Location = new Point(8, 18);
            this.radioDays.Name = "radioDays";
            this.radioDays.Size = new Size(100, 22);
            this.radioDays.Text = "Last days";
            this.numericDays.Location = new Point(120, 18);
            this.numericDays.Maximum = 3650;
            this.numericDays.Name = "numericDays";
            this.numericDays.Size = new Size(80, 20);
            this.radioWeeks.Location = new Point(8, 44);
            this.radioWeeks.Name = "radioWeeks";
            this.radioWeeks.Size = new Size(100, 22);
            this.radioWeeks.Text = "Last weeks";
            this.numericWeeks.Location = new Point(120, 44);
            this.numericWeeks.Maximum = 520;
            this.numericWeeks.Name = "numericWeeks";
            this.numericWeeks.Size = new Size(80, 20);
            this.radioRange.Location = new Point(8, 70);
            this.radioRange.Name = "radioRange";
            this.radioRange.Size = new Size(100, 22);
            this.radioRange.Text = "Range";
            this.dateStart.Format = DateTimePickerFormat.Short;
            this.dateStart.Location = new Point(8, 98);
            this.dateStart.Name = "dateStart";
            this.dateStart.Size = new Size(112, 20);
            this.dateEnd.Format = DateTimePickerFormat.Short;
            this.dateEnd.Location = new Point(128, 98);
            this.dateEnd.Name = "dateEnd";
            this.dateEnd.Size = new Size(112, 20);
            // 
            // methods, qualities, statuses
            // 
            this.labelMethods.Location = new Point(8, 144);
            this.labelMethods.Name = "labelMethods";
            this.labelMethods.Size = new Size(250, 16);
            this.labelMethods.Text = "Methods, one a line";
            this.textMethods.Location = new Point(8, 160);
            this.textMethods.Multiline = true;
            this.textMethods.Name = "textMethods";
            this.textMethods.Size = new Size(250, 64);
            this.labelQualities.Location = new Point(8, 230);
            this.labelQualities.Name = "labelQualities";
            this.labelQualities.Size = new Size(250, 16);
            this.labelQualities.Text = "Qualities, name:vversion, one a line";
            this.textQualities.Location = new Point(8, 246);
            this.textQualities.Multiline = true;
            this.textQualities.Name = "textQualities";
            this.textQualities.Size = new Size(250, 64);
            this.labelStatus.Location = new Point(8, 316);
            this.labelStatus.Name = "labelStatus";
            this.labelStatus.Size = new Size(250, 16);
            this.labelStatus.Text = "Sample statuses";
            this.listStatus.CheckOnClick = true;
            this.listStatus.Location = new Point(8, 332);
            this.listStatus.Name = "listStatus";
            this.listStatus.Size = new Size(250, 136);
            // 
            // instructions, options, records, filters
            // 
            this.listInstructions.Location = new Point(270, 8);
            this.listInstructions.Name = "listInstructions";
            this.listInstructions.Size = new Size(490, 72);
            this.checkSinglesAsSamples.Location = new Point(270, 86);
            this.checkSinglesAsSamples.Name = "checkSinglesAsSamples";
            this.checkSinglesAsSamples.Size = new Size(150, 22);
            this.checkSinglesAsSamples.Text = "Singles as samples";
            this.checkSinglesAsRepeats.Location = new Point(430, 86);
            this.checkSinglesAsRepeats.Name = "checkSinglesAsRepeats";
            this.checkSinglesAsRepeats.Size = new Size(150, 22);
            this.checkSinglesAsRepeats.Text = "Singles as repeats";
            this.checkStats.Location = new Point(590, 86);
            this.checkStats.Name = "checkStats";
            this.checkStats.Size = new Size(150, 22);
            this.checkStats.Text = "Statistics";
            this.buttonBrowse.Location = new Point(270, 112);
            this.buttonBrowse.Name = "buttonBrowse";
            this.buttonBrowse.Size = new Size(80, 24);
            this.buttonBrowse.Text = "Browse";
            this.buttonBrowse.Click += new EventHandler(this.buttonBrowse_Click);
            this.gridRecords.AllowUserToAddRows = false;
            this.gridRecords.AllowUserToDeleteRows = false;
            this.gridRecords.Location = new Point(270, 142);
            this.gridRecords.Name = "gridRecords";
            this.gridRecords.ReadOnly = true;
            this.gridRecords.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.gridRecords.Size = new Size(490, 190);
            this.labelFilters.Location = new Point(270, 338);
            this.labelFilters.Name = "labelFilters";
            this.labelFilters.Size = new Size(490, 16);
            this.labelFilters.Text = "Filters: a column and its condition, such as Grade and = 'A'";
            this.labelFilters.Visible = false;
            this.gridFilters.Columns.Add("colFilterColumn", "Column");
            this.gridFilters.Columns.Add("colFilterCondition", "Condition");
            this.gridFilters.Location = new Point(270, 354);
            this.gridFilters.Name = "gridFilters";
            this.gridFilters.Size = new Size(490, 84);
            this.gridFilters.Visible = false;
            this.buttonOK.Location = new Point(600, 446);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(75, 24);
            this.buttonOK.Text = "OK";
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new Point(685, 446);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(75, 24);
            this.buttonCancel.Text = "Cancel";
            // 
            // SampleBrowserDlg
            // 
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.AutoScaleBaseSize = new Size(5, 13);
            this.ClientSize = new Size(768, 478);
            this.Controls.AddRange(new Control[] { this.groupDates, this.labelMethods, this.textMethods,
                this.labelQualities, this.textQualities, this.labelStatus, this.listStatus, this.listInstructions,
                this.checkSinglesAsSamples, this.checkSinglesAsRepeats, this.checkStats, this.buttonBrowse,
                this.gridRecords, this.labelFilters, this.gridFilters, this.buttonOK, this.buttonCancel });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SampleBrowserDlg";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Sample Query";
        }
    }
}
