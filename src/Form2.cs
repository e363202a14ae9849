/*
 * Lets the user pick a software S19 image and an ordered list of S37 catalog files, then builds a
 * set of S19 files for flashing into a chosen output folder. The constructor and button2_Click
 * fill the two list boxes, the software combo box and Selected_Dir, restoring a saved order from
 * Sourcelist.txt when there is one; drag-and-drop and the Move All buttons set the order in LB2,
 * which is the order catalogs are written. button3_Click lays each catalog's records into PAGE
 * files segment by segment, calling make_start_record before and make_end_record after each
 * segment's data records. Those two work only through shared static fields, including the loop
 * index i as the current catalog number, so they must be called in that order with the fields
 * already set. The build ends with Tables.S19 of per-catalog start pages and addresses, a _com.S19
 * copy of the software's records outside 0x1200 to 0xFFD5, and Filelist.txt naming the output
 * files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;

namespace BootFlasher
{
    public class Form2 : Form
    {
        private Button button2;
        private Button button3;
        /// <summary>
        /// Shared loop index: button3_Click uses it as the current catalog number, and
        /// make_start_record and make_end_record read it to pick record_size[i], write the catalog
        /// byte and fill that catalog's table slots, so it must hold the catalog being written
        /// whenever either is called. Init_SW_Pick declares its own local i.
        /// </summary>
        private static int i = 0;
        /// <summary>
        /// Page of the PAGE file being written; it starts at 4 and moves in steps of 4, and the
        /// file is named by page/4, e.g. page 8 gives PAGE2.S19.
        /// </summary>
        private static int page = 0x00;
        /// <summary>
        /// Page and end-record address of the previous segment, set by make_end_record and written
        /// as the back link in the next start record.
        /// </summary>
        private static int last_seg_page = 0x00;
        /// <summary>
        /// Page and address of the next segment, chosen by make_end_record; button3_Click compares
        /// the page with page to decide when to open a new PAGE file.
        /// </summary>
        private static int next_seg_page = 0x00;
        private static int target_addr = 0x00;
        private static int last_seg_end_addr = 0x00;
        /// <summary>
        /// Address of the current segment's start record, copied into its end record.
        /// </summary>
        private static int seg_start_addr = 0x00;
        private static int next_seg_addr = 0x00;
        /// <summary>
        /// Data records make_start_record allows in the current segment; the inner loop of
        /// button3_Click copies exactly that many lines.
        /// </summary>
        private static int seg_data_records = 0;
        private static int num_files = 0;
        /// <summary>
        /// First address past the region the current segment may use: 0xEC00 for the lower region
        /// starting at 0x1200, 0xFFD6 for the upper region starting at 0xF000.
        /// </summary>
        private static int block_end = 0;
        /// <summary>
        /// Bytes of the current catalog still to copy; it falls by record_size for each data
        /// record, and zero selects the FFFE or FFFF end marker.
        /// </summary>
        private static int cat_remainder = 0;
        /// <summary>
        /// Record size in bytes per catalog slot, read from each catalog's first line.
        /// </summary>
        private static int[] record_size = new int[33];
        /// <summary>
        /// start_of_all selects the FF00 marker for the build's first start record, start_of_cat
        /// the FF01 marker for each catalog's first; make_start_record clears both after use.
        /// </summary>
        private static bool start_of_all = true;
        private static bool start_of_cat = true;
        /// <summary>
        /// Start address and page of each catalog's first segment as hex text, filled by
        /// make_start_record and written to Tables.S19.
        /// </summary>
        private static string[] start_cat_addr_hex = new string[33];
        private static string[] start_cat_page_hex = new string[33];

        /// <summary>
        /// Replaced in the constructor by the full paths of the S37 files in Source_Dir.
        /// </summary>
        private static string[] Input_S37 = new string[33];
        /// <summary>
        /// Replaced in the constructor by full S19 paths; Init_SW_Pick relies on these being in the
        /// same order as comboBox1's items.
        /// </summary>
        private static string[] Input_S19 = new string[32];   //  to leave room for possible new directories
        private static DateTime[] File_Date = new DateTime[32];

        /// <summary>
        /// Selected catalog names in LB2 order, opened relative to Source_Dir during a build.
        /// </summary>
        private static string[] Checked_S37 = new string[33];
        private static string[] Output_S19 = new string[16];

        private Button button4;
        /// <summary>
        /// Holds the S1 lines kept from the software file for the _com.S19 output; record_num
        /// counts them.
        /// </summary>
        private static string[] data_array = new string[1000];
        private static int address = 0;
        private static int record_num = 0;
        private FolderBrowserDialog folderBrowserDialog1;
        /// <summary>
        /// Output folder of a build, taken from Form4 or else Default_Dir or User_Dir.
        /// </summary>
        private string Selected_Dir;
        /// <summary>
        /// The value Flash_Dir returns.
        /// </summary>
        private string Return_Dir;
        private FolderBrowserDialog folderBrowserDialog2;
        private string input_string;
        private ListBox LB1;
        private ListBox LB2;
        private Label label1;
        private Label label2;
        private ToolTip toolTip1;
        private System.ComponentModel.IContainer components;
        private HelpProvider helpProvider1;
        private Button button5;
        private Button button6;
        /// <summary>
        /// LB2 index under the mouse when a drag starts there, used by LB2_DragDrop to reorder.
        /// </summary>
        private int Item_Index_Source;
        /// <summary>
        /// Screen position of the mouse at drag start; the drop handlers subtract it from the drop
        /// position to get how far the mouse moved.
        /// </summary>
        private int Screen_Mouse_Drag_X, Screen_Mouse_Drag_Y;
        /// <summary>
        /// Mouse position inside the source list box at drag start.
        /// </summary>
        private int LB1_Drag_X, LB2_Drag_X, LB1_Drag_Y, LB2_Drag_Y;
        private string Source_Dir;
        private string Default_Dir;
        private string User_Dir;
        private string Current_Dir;
        private ComboBox comboBox1;
        private TextBox textBox1;
        private Label label3;
        private Label label4;
        private StreamReader InSource, InFile;
        private StreamWriter OutFile, OutFileList, OutSourceList;

        /// <summary>
        /// Fills LB1 first from the saved Sourcelist.txt in Default_Prog_Files, keeping its order
        /// for names still present in Source_Dir, then appends any other S37 files found there. The
        /// combo box gets every S19 file and Init_SW_Pick preselects the newest.
        /// </summary>
        public Form2(string Source_Dir2, string Default_Dir2, string User_Dir2, string Current_Dir2)
        {
            InitializeComponent();
            this.Source_Dir = Source_Dir2;
            this.Default_Dir = Default_Dir2;
            this.User_Dir = User_Dir2;
            this.Current_Dir = Current_Dir2;

            string name;

            if (File.Exists(User_Dir + "\\Default_Prog_Files\\Sourcelist.txt"))
            {
                InSource = File.OpenText(User_Dir + "\\Default_Prog_Files\\Sourcelist.txt");
                // The first line holds the software name written by button3_Click; it is not used
                // here, only the catalog names after it.
                InSource.ReadLine();  //  each time (input) by-passed
                string[] Source_File = new string[32];
                int Source_nfiles = 0;
                // The null from ReadLine at end of file lands in the next slot and is then dropped
                // by the Resize to Source_nfiles.
                while ((Source_File[Source_nfiles] = InSource.ReadLine()) != null)
                {
                    Source_nfiles++;
                }
                InSource.Close();
                Array.Resize(ref Source_File, Source_nfiles);
                foreach (string file in Source_File)
                {
                    if (File.Exists(Source_Dir + "\\" + file))   //  only used by a field tech with previously saved Sourcelist.txt
                    {
                        LB1.Items.Add(file);
                    }
                }
            }

            // GetFiles returns full paths, so only the file name is compared and listed; names
            // already added from the saved list keep their place.
            Input_S37 = Directory.GetFiles(Source_Dir, "*.S37");
            
            foreach (string in_37 in Input_S37)
            {
                name = Path.GetFileName(in_37);
                if (!LB1.Items.Contains(name))
                {
                    LB1.Items.Add(name);
                }
            }

            // Combo items are added in GetFiles order, which lets Init_SW_Pick use an Input_S19
            // index as a combo index.
            Input_S19 = Directory.GetFiles(Source_Dir, "*.S19");
            foreach (string in_19 in Input_S19)
            {
                comboBox1.Items.Add(Path.GetFileName(in_19));
            }
            Init_SW_Pick();


            // button2 starts disabled in InitializeComponent and is enabled here.
            this.button2.Enabled = true;

            // button3_Click refuses to build into a path ending in Default_Prog_Files, so a build
            // needs a folder picked through button2 if this default is that folder.
            if (Directory.Exists(Default_Dir))
            {
                Selected_Dir = Default_Dir;
            }
            else
            {
                Selected_Dir = User_Dir;
            }

            // Until a saved set is loaded or a build succeeds, Flash_Dir returns Current_Dir.
            Return_Dir = Current_Dir;
            textBox1.Text = "";
        }

        /// <summary>
        /// Returns Current_Dir until button2_Click loads a folder holding a Sourcelist.txt or
        /// button3_Click finishes a build, after which it returns that folder.
        /// </summary>
        public string Flash_Dir           //  really ERS_Dir and typically Current_Dir
        {
            get { return Return_Dir; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form2));
            this.button2 = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            this.button4 = new System.Windows.Forms.Button();
            this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
            this.folderBrowserDialog2 = new System.Windows.Forms.FolderBrowserDialog();
            this.LB1 = new System.Windows.Forms.ListBox();
            this.LB2 = new System.Windows.Forms.ListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.helpProvider1 = new System.Windows.Forms.HelpProvider();
            this.button5 = new System.Windows.Forms.Button();
            this.button6 = new System.Windows.Forms.Button();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // button2
            // 
            this.button2.BackColor = System.Drawing.Color.LightGray;
            this.button2.Enabled = false;
            this.button2.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.helpProvider1.SetHelpKeyword(this.button2, "Make Flash Folder");
            this.helpProvider1.SetHelpNavigator(this.button2, System.Windows.Forms.HelpNavigator.Index);
            this.button2.Location = new System.Drawing.Point(36, 186);
            this.button2.Name = "button2";
            this.helpProvider1.SetShowHelp(this.button2, true);
            this.button2.Size = new System.Drawing.Size(189, 33);
            this.button2.TabIndex = 2;
            this.button2.Text = "Build Folder Options";
            this.toolTip1.SetToolTip(this.button2, "Click here to select the folder (or create one) where the build data will go.");
            this.button2.UseVisualStyleBackColor = false;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // button3
            // 
            this.button3.BackColor = System.Drawing.Color.LightGray;
            this.button3.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.helpProvider1.SetHelpKeyword(this.button3, "Build Flash Data");
            this.helpProvider1.SetHelpNavigator(this.button3, System.Windows.Forms.HelpNavigator.Index);
            this.button3.Location = new System.Drawing.Point(66, 277);
            this.button3.Name = "button3";
            this.helpProvider1.SetShowHelp(this.button3, true);
            this.button3.Size = new System.Drawing.Size(128, 40);
            this.button3.TabIndex = 3;
            this.button3.Text = " Build";
            this.toolTip1.SetToolTip(this.button3, "Click here to generate the flash data.");
            this.button3.UseVisualStyleBackColor = false;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // button4
            // 
            this.button4.BackColor = System.Drawing.Color.LightGray;
            this.button4.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.helpProvider1.SetHelpKeyword(this.button4, "Build Flash Data");
            this.helpProvider1.SetHelpNavigator(this.button4, System.Windows.Forms.HelpNavigator.Index);
            this.button4.Location = new System.Drawing.Point(66, 340);
            this.button4.Name = "button4";
            this.helpProvider1.SetShowHelp(this.button4, true);
            this.button4.Size = new System.Drawing.Size(128, 40);
            this.button4.TabIndex = 4;
            this.button4.Text = "Done";
            this.toolTip1.SetToolTip(this.button4, "When build is done, click here.");
            this.button4.UseVisualStyleBackColor = false;
            this.button4.Click += new System.EventHandler(this.button4_Click);
            // 
            // LB1
            // 
            this.LB1.AllowDrop = true;
            this.LB1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.helpProvider1.SetHelpKeyword(this.LB1, "Select Catalogs");
            this.helpProvider1.SetHelpNavigator(this.LB1, System.Windows.Forms.HelpNavigator.Index);
            this.LB1.ItemHeight = 16;
            this.LB1.Location = new System.Drawing.Point(255, 56);
            this.LB1.Name = "LB1";
            this.helpProvider1.SetShowHelp(this.LB1, true);
            this.LB1.Size = new System.Drawing.Size(217, 324);
            this.LB1.TabIndex = 5;
            this.toolTip1.SetToolTip(this.LB1, "This is the list of all available catalogs in the Source_Files directory.");
            this.LB1.DragDrop += new System.Windows.Forms.DragEventHandler(this.LB1_DragDrop);
            this.LB1.DragEnter += new System.Windows.Forms.DragEventHandler(this.LB1_DragEnter);
            this.LB1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.LB1_MouseDown);
            // 
            // LB2
            // 
            this.LB2.AllowDrop = true;
            this.LB2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.helpProvider1.SetHelpKeyword(this.LB2, "Select Catalogs");
            this.helpProvider1.SetHelpNavigator(this.LB2, System.Windows.Forms.HelpNavigator.Index);
            this.LB2.ItemHeight = 16;
            this.LB2.Location = new System.Drawing.Point(575, 56);
            this.LB2.Name = "LB2";
            this.helpProvider1.SetShowHelp(this.LB2, true);
            this.LB2.Size = new System.Drawing.Size(218, 324);
            this.LB2.TabIndex = 6;
            this.toolTip1.SetToolTip(this.LB2, "Catalogs are ordered in the SC as they appear in the selected list.");
            this.LB2.DragDrop += new System.Windows.Forms.DragEventHandler(this.LB2_DragDrop);
            this.LB2.DragEnter += new System.Windows.Forms.DragEventHandler(this.LB2_DragEnter);
            this.LB2.MouseDown += new System.Windows.Forms.MouseEventHandler(this.LB2_MouseDown);
            // 
            // label1
            // 
            this.label1.BackColor = System.Drawing.Color.LightGray;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(252, 27);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(220, 24);
            this.label1.TabIndex = 9;
            this.label1.Text = "Available Catalogs";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label2
            // 
            this.label2.BackColor = System.Drawing.Color.LightGray;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(575, 28);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(218, 23);
            this.label2.TabIndex = 10;
            this.label2.Text = "Selected Catalogs";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // comboBox1
            // 
            this.comboBox1.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Location = new System.Drawing.Point(24, 66);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(216, 24);
            this.comboBox1.TabIndex = 15;
            this.comboBox1.Text = "Select Software Version";
            this.toolTip1.SetToolTip(this.comboBox1, resources.GetString("comboBox1.ToolTip"));
            // 
            // helpProvider1
            // 
            this.helpProvider1.HelpNamespace = "Flash_Help.chm";
            // 
            // button5
            // 
            this.button5.Font = new System.Drawing.Font("AR CENA", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button5.Image = ((System.Drawing.Image)(resources.GetObject("button5.Image")));
            this.button5.Location = new System.Drawing.Point(488, 125);
            this.button5.Name = "button5";
            this.button5.Size = new System.Drawing.Size(69, 64);
            this.button5.TabIndex = 12;
            this.button5.Text = "Move All";
            this.button5.UseVisualStyleBackColor = true;
            this.button5.MouseClick += new System.Windows.Forms.MouseEventHandler(this.button5_MouseClick);
            // 
            // button6
            // 
            this.button6.Font = new System.Drawing.Font("AR CENA", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.button6.Image = ((System.Drawing.Image)(resources.GetObject("button6.Image")));
            this.button6.Location = new System.Drawing.Point(488, 223);
            this.button6.Name = "button6";
            this.button6.Size = new System.Drawing.Size(71, 67);
            this.button6.TabIndex = 13;
            this.button6.Text = "Move All";
            this.button6.UseVisualStyleBackColor = true;
            this.button6.MouseClick += new System.Windows.Forms.MouseEventHandler(this.button6_MouseClick);
            // 
            // textBox1
            // 
            this.textBox1.Enabled = false;
            this.textBox1.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox1.Location = new System.Drawing.Point(24, 145);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(216, 22);
            this.textBox1.TabIndex = 14;
            this.textBox1.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(65, 42);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(125, 16);
            this.label3.TabIndex = 16;
            this.label3.Text = "Software Version";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label4.Location = new System.Drawing.Point(65, 123);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(137, 16);
            this.label4.TabIndex = 17;
            this.label4.Text = "Build Folder Name";
            // 
            // Form2
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(170)))), ((int)(((byte)(180)))), ((int)(((byte)(210)))));
            this.ClientSize = new System.Drawing.Size(826, 413);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.comboBox1);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.button6);
            this.Controls.Add(this.button5);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.LB2);
            this.Controls.Add(this.LB1);
            this.Controls.Add(this.button4);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.button2);
            this.helpProvider1.SetHelpKeyword(this, "Create Flash File Set");
            this.helpProvider1.SetHelpNavigator(this, System.Windows.Forms.HelpNavigator.Index);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Location = new System.Drawing.Point(200, 100);
            this.MaximizeBox = false;
            this.Name = "Form2";
            this.helpProvider1.SetShowHelp(this, true);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Build Flash File Set";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        /// <summary>
        /// Lets the user choose or create the build folder through Form4 and, when that folder
        /// holds a Sourcelist.txt from an earlier build, restores its software choice and catalog
        /// order.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            Form4 form4 = new Form4(User_Dir);
            form4.ShowDialog();

            // A null Custom_Dir means no folder was chosen; Selected_Dir is kept if it still
            // exists, otherwise it falls back as in the constructor and the folder name and
            // Flash_Dir are reset.
            if (form4.Custom_Dir != null)
            {
                Selected_Dir = form4.Custom_Dir;
                // The text box shows only the last path segment, e.g. a path ending in \A shows A;
                // button4_Click looks that name up under User_Dir.
                textBox1.Text = Selected_Dir.Substring(Selected_Dir.LastIndexOf(@"\") + 1);
            }
            else
            {
                if (!Directory.Exists(Selected_Dir))
                {
                    if (Directory.Exists(Default_Dir))
                    {
                        Selected_Dir = Default_Dir;
                    }
                    else
                    {
                        Selected_Dir = User_Dir;
                    }
                    textBox1.Text = "";
                    Return_Dir = Current_Dir;
                }
                return;
            }

            if (File.Exists(Selected_Dir + @"\" + "Sourcelist.txt"))
            {
                InSource = File.OpenText(Selected_Dir + @"\" + "Sourcelist.txt");
                string swstr = InSource.ReadLine();      //  read the one-time (input) in the first line
                // The saved software is selected only if that S19 is still listed; otherwise the
                // current choice stays.
                if (comboBox1.Items.Contains(swstr))
                {
                    comboBox1.SelectedIndex = comboBox1.Items.IndexOf(swstr);
                }
                string fstr;
                // Every selected catalog goes back to LB1 first so LB2 can be rebuilt in the saved
                // order; saved names that are no longer in LB1 are skipped.
                foreach (string name in LB2.Items)
                {
                    LB1.Items.Add(name);
                }
                LB2.Items.Clear();
                while ((fstr = InSource.ReadLine()) != null)
                {
                    if (LB1.Items.Contains(fstr))
                    {
                        LB2.Items.Add(fstr);
                        LB1.Items.Remove(fstr);
                    }
                }
                InSource.Close();
                // Loading a saved set makes this folder the one Flash_Dir returns, even before a
                // new build.
                Return_Dir = Selected_Dir;
            }
            else
            {
                // With no saved list the software choice returns to the newest S19, while LB2 is
                // left as it is.
                Init_SW_Pick();
            }
        }


        /// <summary>
        /// Builds the flash file set into Selected_Dir from the chosen software and the catalogs in
        /// LB2 order.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)     //   "Build" button click
        {
            string[] addr_hex = new string[33];
            string[] page_hex = new string[33];
            string[] length_hex = new string[33];
            string temp_S37;
            int[] cat_byte_count = new int[33];
            int[] temp_int_pagenum = new int[33];

            if (Selected_Dir.EndsWith("Default_Prog_Files"))
            {
                MessageBox.Show("Please create or select a uniquely named folder under the UserData folder", "Message");
                return;
            }

            if (LB2.Items.Count < 1)
            {
                MessageBox.Show("You must select at least one catalog", "Message");
                return;
            }

            // Old files in the folder are deleted first, but only when its path contains UserData.
            string[] files = Directory.GetFiles(Selected_Dir);
            if (files.Length != 0 && Selected_Dir.Contains("UserData"))
            {
                foreach (string file in files)
                {
                    File.Delete(file);
                }
            }

            Checked_S37.Initialize();

            // Both list files are created before the software check, so on the no-software branch
            // they are left empty.
            OutFileList = File.CreateText(Selected_Dir + @"\" + "Filelist.txt");
            OutSourceList = File.CreateText(Selected_Dir + @"\" + "Sourcelist.txt");

            if (comboBox1.SelectedItem != null)
            {
                string infile1 = (string)comboBox1.SelectedItem;
                // With Selected_Dir current, the relative target infile1 puts the copy in the
                // output folder.
                Directory.SetCurrentDirectory(Selected_Dir);
                File.Copy(Source_Dir + "//" + infile1, infile1, true);   //  This function calls a copy of the "Load To RAM" S.W.
                OutFileList.WriteLine(infile1);
                // Filelist.txt names the software, Tables.S19, each PAGE file as it is opened and
                // finally the _com.S19 file.
                OutFileList.WriteLine("Tables.S19");

                OutSourceList.WriteLine(infile1);   //  1st line is selected flows SW version in either mode
                int list_cnt = 0;
                // Sourcelist.txt repeats the software name and the LB2 order, which button2_Click
                // and the constructor read back; Checked_S37 gets the same names.
                foreach (string Old_list in LB2.Items)
                {
                    Checked_S37[list_cnt] = Old_list;
                    list_cnt++;
                    OutSourceList.WriteLine(Old_list);
                }
                num_files = list_cnt;
                OutSourceList.Close();

                // Catalog names are relative, so Source_Dir must be current when each is opened.
                Directory.SetCurrentDirectory(Source_Dir);
                for (i = 0; i < num_files; i++)     //  collect needed data from the selected S37 files
                {
                    InFile = File.OpenText(Checked_S37[i]);
                    temp_S37 = InFile.ReadLine();
                    // Only each catalog's first line is read here; counting from 0, characters 12
                    // to 17 give the address field, 18 to 19 the page, 20 to 21 the record size
                    // and 22 to 29 the total data byte count, all hex, e.g. 20 in characters 20 to
                    // 21 gives a record_size of 32.
                    cat_byte_count[i] = Convert.ToInt32(temp_S37.Substring(22, 8), 16);
                    temp_int_pagenum[i] = Convert.ToInt32(temp_S37.Substring(18, 2), 16);
                    record_size[i] = Convert.ToInt32(temp_S37.Substring(20, 2), 16);

                    addr_hex[i] = temp_S37.Substring(12, 6);
                    page_hex[i] = temp_S37.Substring(18, 2);
                    length_hex[i] = temp_S37.Substring(20, 2);
                    InFile.Close();
                }

                // Table slots 0 to 29 are for catalogs; those after the last selected catalog get
                // fill values, and slots 30 and 31 are then set to the fixed entries below
                // whatever the count.
                for (i = num_files; i < 30; i++)    //  generate data and fill in unused S37 files in SC stuff
                {
                    addr_hex[i] = "2E2E2E";      //  2 fill in unused files in SC
                    page_hex[i] = "FF";
                    length_hex[i] = "00";
                }

                addr_hex[30] = "53504C";      //  SPL is 30th file in catalog (last "null" file)
                page_hex[30] = "06";          //  page is the "B" in SPL
                length_hex[30] = "0B";

                addr_hex[31] = "504C4E";      //  PLN is 31st file in catalog (last "null" file)
                page_hex[31] = "07";          //  page is the "C" in PLN
                length_hex[31] = "13";

                // These statics persist between builds, so resetting page, addresses, block_end,
                // start_of_all and the back link here makes a second build in the same session
                // start like the first.
                page = 4;
                next_seg_page = 4;
                target_addr = 0x1200;  //  start of flash after L2R code block
                next_seg_addr = 0x1200;
                block_end = 0xEC00;   //  first address that is non-odd for even page, i.e., odd boundary
                start_of_all = true;  //  every build opens with FF00 and a zero back link
                last_seg_page = 0x00;
                last_seg_end_addr = 0x00;
                string Filelist = "PAGE" + Convert.ToString(page / 4, 10) + ".S19";  //  start page is always 0x04
                OutFileList.WriteLine(Filelist);
                OutFile = File.CreateText(Selected_Dir + @"\" + Filelist);
                // The header is S0 with a one-byte field of page/4 and a final byte of 0xFC minus
                // it; for page 4 this writes S004000001FB.
                OutFile.Write("S0040000");       //  Motorola header record
                OutFile.Write(Convert.ToString(page / 4, 16).PadLeft(2, '0').ToUpper());
                OutFile.WriteLine(Convert.ToString(0xFC - (page / 4), 16).PadLeft(2, '0').ToUpper());

                for (i = 0; i < num_files; i++)    //  write out the catalog 0x00 and catalog end records per file
                {
                    // Each catalog starts a new run of segments; start_of_cat makes its first
                    // start record FF01 unless it is the build's very first.
                    start_of_cat = true;
                    Directory.SetCurrentDirectory(Source_Dir);
                    InFile = File.OpenText(Checked_S37[i]);
                    // The reader keeps its handle after the directory changes; this also leaves
                    // Selected_Dir current for the _com.S19 file created later.
                    Directory.SetCurrentDirectory(Selected_Dir);
                    temp_S37 = InFile.ReadLine();    //  skip data from Motorola header record
                    cat_remainder = cat_byte_count[i];

                    // Each pass writes one segment: a start record, seg_data_records copied
                    // records and an end record, each taking record_size bytes of address space.
                    // E.g. with record_size 0x20 and three data records from 0x1200, the start
                    // record is at 0x1200, data at 0x1220, 0x1240 and 0x1260, the end record at
                    // 0x1280, and the next segment begins at 0x12A0.
                    while (cat_remainder > 0)
                    {
                        // next_seg_addr and next_seg_page were set by the previous segment's
                        // make_end_record, or by the reset above for the first one.
                        target_addr = next_seg_addr;
                        // A new page means a new PAGE file, named by next_seg_page/4 and headed
                        // like the first.
                        if (page != next_seg_page)
                        {
                            OutFile.Close();
                            Filelist = "PAGE" + Convert.ToString(next_seg_page / 4, 10) + ".S19";
                            OutFileList.WriteLine(Filelist);
                            OutFile = File.CreateText(Selected_Dir + @"\" + Filelist);
                            OutFile.Write("S0040000");       //  Motorola header record
                            OutFile.Write(Convert.ToString(next_seg_page / 4, 16).PadLeft(2, '0').ToUpper());
                            OutFile.WriteLine(Convert.ToString(0xFC - (next_seg_page / 4), 16).PadLeft(2, '0').ToUpper());
                        }

                        page = next_seg_page;
                        // make_start_record must run before the loop: it sets seg_data_records and
                        // seg_start_addr from the current target_addr and cat_remainder.
                        OutFile.WriteLine(make_start_record());
                        // The start record takes the first record slot, so data begins one
                        // record_size further on.
                        target_addr = target_addr + record_size[i];
                        for (int nxt_rec = 0; nxt_rec < seg_data_records; nxt_rec++)
                        {
                            // Each copied line gets count record_size+3, the new target address
                            // and the catalog index i as its first data byte, followed by the
                            // input line from character 12 on.
                            temp_S37 = InFile.ReadLine();
                            OutFile.Write("S1");
                            OutFile.Write(Convert.ToString(record_size[i] + 3, 16).PadLeft(2, '0').ToUpper());
                            OutFile.Write(Convert.ToString(target_addr, 16).PadLeft(4, '0').ToUpper());
                            OutFile.Write(Convert.ToString(i, 16).PadLeft(2, '0').ToUpper());
                            OutFile.WriteLine(temp_S37.Remove(0, 12).ToUpper());
                            target_addr = target_addr + record_size[i];
                            cat_remainder = cat_remainder - record_size[i];
                        }
                        // After the loop target_addr is the slot just past the last data record,
                        // where the end record goes; make_end_record then chooses the next
                        // segment's position.
                        OutFile.WriteLine(make_end_record());
                    }
                    InFile.Close();
                }
                OutFile.Close();

                // Slots after the last catalog get address 0000 and page FF in the start tables.
                for (i = num_files; i < 30; i++)  //    fill in empties for S37 file address and block numbers in SC
                {
                    start_cat_addr_hex[i] = "0000";
                    start_cat_page_hex[i] = "FF";
                }


                start_cat_addr_hex[30] = "E100";  //  stuff for the "SPL" empty file
                start_cat_page_hex[30] = "00";

                start_cat_addr_hex[31] = "E400";  //  stuff for the "PLN" empty file
                start_cat_page_hex[31] = "00";
                // Tables.S19 packs three 32-entry tables from 0xE000: 4-byte entries of start
                // page, start address and record length up to 0xE07F, 3-byte address fields up to
                // 0xE0DF, and 1-byte pages up to 0xE0FF.
                OutFile = File.CreateText(Selected_Dir + @"\" + "Tables.S19");
                OutFile.WriteLine("S004000000FC");
                target_addr = 0xE000;       //  start address for 1st set of metafile data (page numbers)
                for (i = 0; i < 32; i++)    //  1st set of metafile data block numbers
                {
                    // S107 covers 2 address bytes, 4 data bytes and a final byte, which is written
                    // as FF here.
                    OutFile.Write("S107");
                    OutFile.Write(Convert.ToString(target_addr, 16).PadLeft(4, '0').ToUpper());
                    OutFile.Write(start_cat_page_hex[i].ToUpper());
                    OutFile.Write(start_cat_addr_hex[i].ToUpper());
                    OutFile.Write(length_hex[i].ToUpper());
                    OutFile.WriteLine("FF");       //  word let it equal FF
                    target_addr = target_addr + 4;
                }
                for (i = 0; i < 32; i++)    //  2nd set of metafile data (addresses)
                {
                    OutFile.Write("S106");
                    OutFile.Write(Convert.ToString(target_addr, 16).PadLeft(4, '0').ToUpper());
                    OutFile.Write(addr_hex[i].ToUpper());
                    OutFile.WriteLine("FF");
                    target_addr = target_addr + 3;
                }
                for (i = 0; i < 32; i++)    //  3rd set of metafile data (block numbers)
                {
                    OutFile.Write("S104");
                    OutFile.Write(Convert.ToString(target_addr, 16).PadLeft(4, '0').ToUpper());
                    OutFile.Write(page_hex[i].ToUpper());
                    OutFile.WriteLine("FF");
                    target_addr = target_addr + 1;
                }
                OutFile.Close();


                // pull out all but the L2R code from the RAM flashing file and copy it to the SWpack folder
                try
                {
                    // The software S19 is reread from Source_Dir; on any error the exception goes
                    // to the console and the build stops without the success message.
                    string file = Source_Dir + @"\" + infile1;
                    InFile = File.OpenText(file);
                }
                catch (Exception except)
                {
                    Console.WriteLine(except);
                    return;
                }

                // i is reused as the count of kept lines; the address comes from characters 4 to
                // 7, and the range 0x1200 to 0xFFD5 used by the PAGE files is left out.
                for (i = 0; (input_string = InFile.ReadLine()) != null; )  //  collect needed lines in input_string
                {
                    if (input_string.StartsWith("S1"))      //  only keep the S1 records
                    {
                        address = Convert.ToInt32(input_string.Substring(4, 4), 16);

                        if (address < 0x1200 || address >= 0xFFD6)   //  non-L2R code to be kept in array
                        {
                            data_array[i] = input_string;
                            i++;                                     //  for looping through data_array
                        }
                    }
                }
                InFile.Close();

                try
                {
                    // The name drops the last four characters and adds _com.S19, e.g. X.S19
                    // becomes X_com.S19; being relative, it lands in Selected_Dir, which is
                    // current.
                    OutFile = File.CreateText(infile1.Substring(0, (infile1.Length - 4)) + "_com.S19");
                }
                catch (Exception except)
                {
                    Console.WriteLine(except);
                    return;
                }
                OutFileList.WriteLine(infile1.Substring(0, (infile1.Length - 4)) + "_com.S19");

                record_num = i;


                // The kept records are written seven times, each copy after an S0 header for page
                // 1 to 7 built like the PAGE headers, e.g. S004000007F5 for page 7.
                for (int pn = 1; pn < 8; pn++)       //  to write the records out once per page 1 through 7
                {
                    OutFile.Write("S0040000");
                    OutFile.Write(Convert.ToString(pn, 16).PadLeft(2, '0').ToUpper());
                    OutFile.WriteLine(Convert.ToString(0xFC - pn, 16).PadLeft(2, '0').ToUpper());

                    for (i = 0; i < record_num; i++)  //  put back in order page by page using data_array
                    {
                        OutFile.WriteLine(data_array[i]);
                    }
                }
                OutFile.Close();

                OutFileList.Close();
                MessageBox.Show("Database Built Successfully!", "Message");
                Return_Dir = Selected_Dir;      //  sends Source directory back to the calling form's program
            }
            else
            {
                MessageBox.Show("Please select Software Version", "Did You Forget?");
                OutFileList.Close();
                OutSourceList.Close();
            }
        }

        /// <summary>
        /// Builds the segment's start record at target_addr for catalog i and decides how many data
        /// records the segment holds. Its fields are S1, count, address, catalog index, marker,
        /// page, end-record address, back-link page and address, and record size, padded with 0 to
        /// 2*record_size+10 characters, the length of a record whose count is record_size+3.
        /// </summary>
        private static string make_start_record()
        {
            seg_start_addr = target_addr;
            string[] start_record = new string[10];
            start_record[0] = "S1";
            start_record[1] = Convert.ToString(record_size[i] + 3, 16).PadLeft(2, '0');
            start_record[2] = Convert.ToString(target_addr, 16).PadLeft(4, '0');
            start_record[3] = Convert.ToString(i, 16).PadLeft(2, '0');

            // FF00 opens the build's first segment, while start_of_all is still set, FF01 marks a
            // catalog's first segment, and FF02 marks a continuation. Only the first two store the
            // catalog's start page and address for the tables.
            if (start_of_all)
            {
                start_record[4] = "FF00";
                start_cat_addr_hex[i] = Convert.ToString(target_addr, 16).PadLeft(4, '0'); //  will need these later on 
                start_cat_page_hex[i] = Convert.ToString(page, 16).PadLeft(2, '0');         //  in the metafile
            }
            else if (start_of_cat)
            {
                start_record[4] = "FF01";
                start_cat_addr_hex[i] = Convert.ToString(target_addr, 16).PadLeft(4, '0'); //  will need these later on 
                start_cat_page_hex[i] = Convert.ToString(page, 16).PadLeft(2, '0');         //  in the metafile
            }
            else
            {
                start_record[4] = "FF02";
            }
            start_of_cat = false;
            start_of_all = false;

            start_record[5] = Convert.ToString(page, 16).PadLeft(2, '0');

            // E.g. record_size 0x20 at 0xEB00 with block_end 0xEC00: the 256 bytes hold 8 records,
            // so 6 are data, with the start record at 0xEB00 and the end record at 0xEBE0, filling
            // the region exactly. Otherwise the rest of the catalog fits and all of it goes in
            // this segment.
            if ((cat_remainder + 2 * record_size[i]) > (block_end - target_addr))   //  just NOT enough for 2 more records
            {
                seg_data_records = (block_end - target_addr)/record_size[i] - 2;    //  best we can do; save 2 for end record
            }
            else
            {
                seg_data_records = (cat_remainder)/record_size[i];
            }
            // Address of this segment's end record: one slot for the start record plus
            // seg_data_records data slots past target_addr.
            start_record[6] = Convert.ToString(target_addr + (record_size[i] * (seg_data_records + 1)), 16).PadLeft(4, '0');

            // This is the back link to the previous segment's end record, which make_end_record
            // stores. Before the build's first end record these fields hold the zero that
            // button3_Click sets.
            start_record[7] = Convert.ToString(last_seg_page, 16).PadLeft(2, '0');
            start_record[8] = Convert.ToString(last_seg_end_addr, 16).PadLeft(4, '0');
            start_record[9] = Convert.ToString(record_size[i], 16).PadLeft(2, '0');

            // Convert.ToString gives lowercase hex, so the whole record is upper-cased once here.
            return string.Concat(start_record).PadRight(2 * record_size[i] + 10, '0').ToUpper();
        }

        /// <summary>
        /// Builds the end record at target_addr, saves it as the back link for the next start
        /// record and picks the page, address and block_end for the next segment.
        /// </summary>
        private static string make_end_record()
        {
            last_seg_end_addr = target_addr;
            last_seg_page = page;
            string[] end_record = new string[10];
            end_record[0] = "S1";
            end_record[1] = Convert.ToString(record_size[i] + 3, 16).PadLeft(2, '0');
            end_record[2] = Convert.ToString(target_addr, 16).PadLeft(4, '0');
            end_record[3] = Convert.ToString(i, 16).PadLeft(2, '0');
            if (i == num_files - 1 && cat_remainder == 0)   //  last data record of last cat
            {
                end_record[4] = "FFFF";
            }
            else if (cat_remainder == 0)                //  last record of a cat
            {
                end_record[4] = "FFFE";
            }
            else                                        //  last record of a segment
            {
                end_record[4] = "FFFD";
            }
            end_record[5] = Convert.ToString(page, 16).PadLeft(2, '0');
            // Links back to this segment's start record.
            end_record[6] = Convert.ToString(seg_start_addr, 16).PadLeft(4, '0');

            int temp_rec_size;
            // The next segment needs room for at least three records (start, one data, end) of the
            // size it will use: the next catalog's size when this catalog is done, else this
            // one's.
            if (cat_remainder == 0 && i + 1 < num_files)   //  last record of a catalog, or of the file set
            {
                temp_rec_size = 3 * record_size[i + 1];
            }
            else
            {
                temp_rec_size = 3 * record_size[i];
            }

            block_end = 0xEC00;    //  default value ends at odd page 4
            next_seg_page = page;
            next_seg_addr = target_addr + record_size[i];
            // E.g. with record_size 0x20 and a 0x60 reserve, an end record above 0xEB80 and below
            // 0xEC00 sends the next segment to 0xF000 on the same page, and one above 0xFF56 and
            // below 0xFFD6 sends it to 0x1200 on page+4.
            if (target_addr > (block_end - record_size[i] - temp_rec_size) && target_addr < block_end)
            {
                next_seg_addr = 0xF000;   //  stay on the same page but find the next odd address
                block_end = 0xFFD6;       //  we are now in the last segment of the use block on page 8
            }
            else if (target_addr > (0xFFD6 - record_size[i] - temp_rec_size) && target_addr < 0xFFD6)
            {
                next_seg_page = page + 4; //   start the next segment at 4 higher, plus 8 if ever odd; also the same for LiTE trucks
                next_seg_addr = 0x1200;
                block_end = 0xEC00;
            }
            else if (target_addr > 0xF000)
            {
                // block_end was reset to 0xEC00 above, so a segment still in the upper region
                // needs it put back to 0xFFD6.
                block_end = 0xFFD6;       //  there can only have been one F000 segment on this page
            }
            //  else whatever is set prior goes
            end_record[7] = Convert.ToString(next_seg_page, 16).PadLeft(2, '0');
            end_record[8] = Convert.ToString(next_seg_addr, 16).PadLeft(4, '0');
            end_record[9] = Convert.ToString(record_size[i], 16).PadLeft(2, '0');

            return string.Concat(end_record).PadRight(2 * record_size[i] + 10, '0').ToUpper();
        }

        private void button5_Click(object sender, EventArgs e)
        {
            if (LB1.SelectedItem != null)                     //  something selected to move over
            {
                if ((LB2.Items.IndexOf(LB1.SelectedItem) < 0))
                {
                    LB2.Items.Add(LB1.SelectedItem);
                }
            }
        }

        private void button6_Click(object sender, EventArgs e)
        {
             if (LB2.SelectedItem != null)                     //  something selected to delete
               {
                    LB2.Items.Remove(LB2.SelectedItem);
               }
        }

        /// <summary>
        /// Closes the form, but first asks for confirmation when the folder named in textBox1 has
        /// no Filelist.txt under User_Dir, meaning no build was written there; with no folder name
        /// shown it closes at once.
        /// </summary>
        private void button4_Click(object sender, EventArgs e)
        {
            if (textBox1.Text != "")
            {
                if (!(File.Exists(User_Dir + @"\" + textBox1.Text + @"\" + "Filelist.txt")))
                {
                    if (MessageBox.Show("The selected folder '" + textBox1.Text + "' is empty,\n" +
                                "a build has not been performed.\nDo you still want to close this form?", "Notice",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        Close();
                    }
                }
                else
                {
                    Close();
                }
            }
            else
            {
                Close();
            }            
        }

        /// <summary>
        /// Moves every LB1 item to the end of LB2 in LB1's order, which becomes the catalog order
        /// of a build.
        /// </summary>
        private void button5_MouseClick(object sender, MouseEventArgs e)
        {
            foreach (string fname in LB1.Items)     //  open LB2 and copy LB1 to it
            {
                LB2.Items.Add(fname);
            }
            LB1.Items.Clear();                      //  and clear LB1
        }

        /// <summary>
        /// Returns every LB2 item to the end of LB1.
        /// </summary>
        private void button6_MouseClick(object sender, MouseEventArgs e)
        {
            foreach (string fname in LB2.Items)     //  open LB1 and copy LB2 to it
            {
                LB1.Items.Add(fname);
            }
            LB2.Items.Clear();                      //  and clear LB2
        }


        /// <summary>
        /// Both lists accept any drag as a move; the drop handlers decide what to do with the
        /// dropped text.
        /// </summary>
        private void LB1_DragEnter(object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.Move; 
        }

        private void LB2_DragEnter(object sender, DragEventArgs e)
        {
            e.Effect = DragDropEffects.Move;
        }

        /// <summary>
        /// Records where the drag began, inside LB1 and on screen, so LB2_DragDrop can work out the
        /// drop position; DoDragDrop returns only when the drag ends.
        /// </summary>
        private void LB1_MouseDown(object sender, MouseEventArgs e)
        {
            if (LB1.Items.Count > 0 && LB1.SelectedItem != null)
            {
                LB1_Drag_X = e.X;                                     //  local to listbox
                LB1_Drag_Y = e.Y;
                Screen_Mouse_Drag_X = Control.MousePosition.X;        //  screen-wide
                Screen_Mouse_Drag_Y = Control.MousePosition.Y;
                LB1.DoDragDrop(LB1.SelectedItem, DragDropEffects.Move);
            }
        }

        /// <summary>
        /// Besides the start positions, the LB2 index under the mouse is saved as the source for
        /// reordering.
        /// </summary>
        private void LB2_MouseDown(object sender, MouseEventArgs e)
        {
            if (LB2.Items.Count > 0 && LB2.SelectedItem != null)
            {
                Screen_Mouse_Drag_X = Control.MousePosition.X;                   //  screen-wide
                Screen_Mouse_Drag_Y = Control.MousePosition.Y;
                LB2_Drag_X = e.X;                                                //  local to listbox
                LB2_Drag_Y = e.Y;
                System.Drawing.Point LB2_MouseClick_Location = new System.Drawing.Point(e.X, e.Y);
                Item_Index_Source = LB2.IndexFromPoint(LB2_MouseClick_Location);  //  its neighbors in LB2
                LB2.DoDragDrop(LB2.SelectedItem, DragDropEffects.Move);
            }
        }

        /// <summary>
        /// A name already in LB1 means the drag began there, so nothing changes; otherwise it came
        /// from LB2, is appended to LB1 and LB2's selected item, the one dragged, is removed.
        /// </summary>
        private void LB1_DragDrop(object sender, DragEventArgs e)        //  order won't matter
        {
            if (LB1.Items.Contains(e.Data.GetData(DataFormats.Text)))    //  i.e., any item in LB1
            {
                return;
            }

            LB1.Items.Add(e.Data.GetData(DataFormats.Text));             //  put it in LB1 & clean out LB2
            LB2.Items.Remove(LB2.SelectedItem);
        }


        private void LB2_DragDrop(object sender, DragEventArgs e)        //  and thus the "candy dance" it seems
        {
            //  the order does matter: the items in LB2 DO have to be ordered for the SC; 
            //  LB2 items are re-arranged based on drag location: insertion AT target index INSERTS another item
            //    after the target item, moving the target DOWN one if source > target so SUBTRACT 1 from the
            //    effect of INSERTION; similarly if source < target, text gets inserted after the target, then is
            //    moved up one slot (as if before?) by the REMOVAL of the source item at a HIGHER index, MOVING the
            //    target UP one so ADD 1 to the position for the DROP

            if (LB2.Items.Contains(e.Data.GetData(DataFormats.Text)))   //  this code only repositions SW from LB2 to LB2
            {
                // The drop point in LB2 coordinates is the start point in LB2 plus how far the
                // mouse moved on screen.
                int Screen_Mouse_Up_X = Control.MousePosition.X;
                int Screen_Mouse_Up_Y = Control.MousePosition.Y;
                int X_Shift = (Screen_Mouse_Up_X - Screen_Mouse_Drag_X);
                int Y_Shift = (Screen_Mouse_Up_Y - Screen_Mouse_Drag_Y);

                System.Drawing.Point LB2_MouseDrop_Location = new System.Drawing.Point((LB2_Drag_X + X_Shift), (LB2_Drag_Y + Y_Shift));
                // IndexFromPoint gives -1 when no item is under the point, such as below the last
                // item.
                int Item_Index_Target = LB2.IndexFromPoint(LB2_MouseDrop_Location);

                if (Item_Index_Target < Item_Index_Source)                  //  shifted up in LB2: higher index stays; delete lower index; insert up one slot
                {
                    // E.g. A,B,C,D with D dragged onto B, index 3 to 1: removing 3 then inserting
                    // at 1 gives A,D,B,C; a target of -1 is always below the source, so a drop
                    // past the last item moves the name to the end.
                    LB2.Items.RemoveAt(Item_Index_Source);
                    if (Item_Index_Target >= 0)                             //  for just a little bit of shift, e.g., caused by double click
                    {
                        LB2.Items.Insert(Item_Index_Target, e.Data.GetData(DataFormats.Text));
                    }
                    else                                                    //  for dragged to bottom and released for drop beyond last slot
                    {
                        LB2.Items.Add(e.Data.GetData(DataFormats.Text));    //  position it after the current last item
                    }
                    return;
                }
                else if (Item_Index_Target > Item_Index_Source)             //  shifted down in LB2: lower index stays; delete higher index; insert down one slot
                {
                    // E.g. A,B,C,D with A dragged onto C, index 0 to 2: inserting at 2 gives
                    // A,B,A,C,D and removing 0 leaves B,A,C,D. Equal indices fall through both
                    // branches and leave the list unchanged.
                    if (Item_Index_Target >= 0)                             //  for just a little bit of shift, e.g., caused by double click
                    {
                        LB2.Items.Insert(Item_Index_Target, e.Data.GetData(DataFormats.Text));   //  before current item in drop slot
                    }
                    else                                                    //  for dragged to bottom and dropped beyond last slot
                    {
                        LB2.Items.Add(e.Data.GetData(DataFormats.Text));    //  position it after the last item
                    }
                    LB2.Items.RemoveAt(Item_Index_Source);                  //  now remove higher index 
                    return;
                }
            }          //   else below is for dragging a SW from LB1 to LB2 at a specific place within LB2's item order
            else       //   the idea is that mouse movement is recorded on a screen-wise reference, and combined with the
            {          //   negative of the shift measured from the box from which relative item location was taken 

                // The start point was taken in LB1 coordinates, so LB1's location is added and
                // LB2's subtracted: with LB1 at x 255 and LB2 at x 575, a start at x 50 in LB1 and
                // a 400-pixel move right gives x 130 in LB2.
                int Screen_Mouse_Up_X = Control.MousePosition.X;
                int Screen_Mouse_Up_Y = Control.MousePosition.Y;

                int Shift_plus_X = (Screen_Mouse_Up_X - Screen_Mouse_Drag_X + LB1_Drag_X - LB2.Location.X + LB1.Location.X);
                int Shift_plus_Y = (Screen_Mouse_Up_Y - Screen_Mouse_Drag_Y + LB1_Drag_Y - LB2.Location.Y + LB1.Location.Y);

                System.Drawing.Point LB2_MouseDrop_Location = new System.Drawing.Point(Shift_plus_X, Shift_plus_Y);
                int LB2_Drop_Index = LB2.IndexFromPoint(LB2_MouseDrop_Location);
                // The new name goes before the item under the drop point, or at the end when LB2
                // is empty or nothing is under it; LB1's selected item, the one dragged, is then
                // removed.
                if (LB2.Items.Count > 0 && LB2_Drop_Index >= 0)
                {
                    LB2.Items.Insert(LB2_Drop_Index, e.Data.GetData(DataFormats.Text));
                }
                else
                {
                    LB2.Items.Add(e.Data.GetData(DataFormats.Text));    //  to put it beyond last item and not right smack on it
                }
                LB1.Items.Remove(LB1.SelectedItem);                 //  and take it out of LB1
            }
        }

        /// <summary>
        /// Selects in comboBox1 the S19 with the latest last-write time; the index maps to the
        /// combo because both follow Input_S19's order. On a tie the earlier file wins, and with no
        /// S19 files nothing is selected.
        /// </summary>
        private void Init_SW_Pick()
        {   
            File_Date = new DateTime[Input_S19.Length];
            for (int i = 0; i < Input_S19.Length; i++)
            {
                File_Date[i] = File.GetLastWriteTime(Input_S19[i]);
            }

            int Newest = 0;
            for (int i = 1; i < Input_S19.Length; i++)
            {
                if (File_Date[i] > File_Date[Newest])
                {
                    Newest = i;
                }
            }
            if (Input_S19.Length > 0)
            {
                comboBox1.SelectedIndex = Newest;
            }
        }

    }
}
