/*
 * Drives Form2 end to end without user input. Each test builds a throwaway Source_Files and
 * UserData tree, writes generated S37 catalogs and a fixed S19 loader, and opens the form
 * non-modally. It then reaches the form's private controls, fields and handlers by reflection.
 * Modal dialogs the handlers open, Form4 and the message boxes, are answered by a WinForms timer
 * whose ticks run inside the dialog's own message loop. A typical test chooses a build folder
 * through Form4, moves catalogs to Selected, runs the build handler and compares the written files
 * line by line with records worked out by hand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Form2 keeps its build state in static fields and Build changes the current directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BootFlasher.Tests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own root folder and form,
    /// and Dispose tears both down.
    /// </summary>
    public class Form2Tests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "bf_" + Guid.NewGuid().ToString("N"));
        private readonly string Current_Dir, Source_Dir, User_Dir, Default_Dir;
        private Form2 form;

        public Form2Tests()
        {
            // Joined as Program joins them.
            Current_Dir = root;
            // Backslash joins, not Path.Combine, so these strings compare equal with the Flash_Dir
            // values Form2 derives from them.
            Source_Dir = Current_Dir + @"\Source_Files";
            User_Dir = Current_Dir + @"\UserData";
            Default_Dir = User_Dir + @"\Default_Prog_Files";
            Directory.CreateDirectory(Path.Combine(root, "Source_Files"));
            Directory.CreateDirectory(Path.Combine(root, "UserData", "Default_Prog_Files"));
        }

        public void Dispose()
        {
            // form is null when a test never opened it, and already disposed after Done has closed
            // it.
            if (form != null && !form.IsDisposed)
            {
                form.Dispose();
            }
            // Build changes the current directory, so the process is moved out of the tree before
            // the tree is deleted.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(root, true);
        }

        private string Source(string name) { return Path.Combine(root, "Source_Files", name); }
        private string User(params string[] names) { return Path.Combine(new[] { root, "UserData" }.Concat(names).ToArray()); }

        // A catalog as button3_Click reads it: the first line carries the name tag (characters
        // 12-17), page, record size and byte count; each data line holds size-1 bytes and a checksum.
        private void Catalog(string name, string tag, int size, int records)
        {
            // For a 0x20-byte catalog of 3 records this gives S00F00000000, the tag, page 00, size
            // 20 and byte count 00000060, which is 96.
            var lines = new List<string> { "S00F00000000" + tag + "00" + size.ToString("X2") + (size * records).ToString("X8") };
            for (int r = 0; r < records; r++)
            {
                // The count is size+4: 4 address bytes, size-1 data bytes and a checksum byte. The
                // address is r*size, and the data is size-1 copies of (r+1)&0xFF followed by 00.
                // Record 0 of a 0x20 catalog is S324, 00000000, then 31 bytes of 01. The &0xFF
                // wrap matters once a catalog has more than 255 records.
                lines.Add("S3" + (size + 4).ToString("X2") + (r * size).ToString("X8") + string.Concat(Enumerable.Repeat(((r + 1) & 0xFF).ToString("X2"), size - 1)) + "00");
            }
            File.WriteAllLines(Source(name), lines);
        }

        private void Catalogs(params string[] names)
        {
            foreach (string name in names)
            {
                // One 0x20-byte record each, all with the same tag; enough for tests that only
                // look at the lists.
                Catalog(name, "434141", 0x20, 1);
            }
        }

        // Two catalogs of different record sizes and a loader.
        private void SmallSet()
        {
            // On page 1 CATA takes a header, three data records and a trailer of 0x20 each, from
            // 0x1200 to 0x129F, so CATB starts at 0x12A0 with 0x10-byte records.
            Catalog("CATA.S37", "434141", 0x20, 3);
            Catalog("CATB.S37", "434142", 0x10, 2);
            File.WriteAllText(Source("LOADER.S19"), Loader);
        }

        private const string Loader = "S00600004844521B\nS1130400000000000000000000000000000000E8\nS11312001111111111111111111111111111111100\nS113FFE02222222222222222222222222222222200\nS9030000FC\n";

        private void Open()
        {
            // Show rather than ShowDialog leaves the test thread free to call handlers directly.
            form = new Form2(Source_Dir, Default_Dir, User_Dir, Current_Dir);
            form.Show();
        }

        private static T Get<T>(object o, string name)
        {
            // Static is included so Form2's static build fields can be read as well; Set looks
            // only at instance fields. A wrong name makes GetField return null and the call throw.
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(o);
        }

        private static void Set(object o, string name, object value)
        {
            o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);
        }

        private static void Call(object o, string name, object args)
        {
            // Handlers are called as (sender, e) with a null sender.
            o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, new[] { null, args });
        }

        private static string[] Items(ListBox box) { return box.Items.Cast<string>().ToArray(); }

        // Runs a handler while a timer answers each dialog it opens; returns "caption: text" of
        // each message box.
        private static List<string> Answering(Action handler, Action<Form> answer)
        {
            var said = new List<string>();
            // A System.Windows.Forms.Timer ticks on this thread's message loop. While the handler
            // blocks in ShowDialog, the dialog's nested loop keeps pumping, so the tick fires and
            // can answer it.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                // ToArray takes a snapshot, because answering closes dialogs and changes
                // Application.OpenForms during the loop.
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToArray())
                {
                    if (!(dialog is Form4))
                    {
                        // Every modal dialog other than Form4 is read through its msgbox_text
                        // field; a dialog without that field would make Get throw.
                        said.Add(dialog.Text + ": " + Get<string>(dialog, "msgbox_text"));
                    }
                    answer(dialog);
                }
            };
            timer.Start();
            try
            {
                handler();
            }
            finally
            {
                // Disposed even when the handler throws, so no tick from this test can answer a
                // dialog in the next one.
                timer.Dispose();
            }
            return said;
        }

        // Build Folder Options: a typed name, or a listed folder when typed is null; cancel when
        // both are null. Returns the folders Form4 listed.
        private string[] Options(string typed, string listed = null)
        {
            string[] shown = null;
            Answering(() => Call(form, "button2_Click", EventArgs.Empty), dialog =>
            {
                // Form4's listed names are captured before the choice is made, so callers can
                // check what it offered.
                shown = Items(Get<ListBox>(dialog, "listBox1"));
                if (typed == null && listed == null)
                {
                    // Form4's button2 carries DialogResult.Cancel, so this closes it with
                    // Custom_Dir left null.
                    Get<Button>(dialog, "button2").PerformClick();
                    return;
                }
                // An empty text makes Form4 fall back to the list; setting SelectedItem to null
                // clears the selection, so a typed name alone decides.
                Get<TextBox>(dialog, "textBox1").Text = typed ?? "";
                Get<ListBox>(dialog, "listBox1").SelectedItem = listed;
                Get<Button>(dialog, "button1").PerformClick();
            });
            return shown;
        }

        private static readonly MouseEventArgs Click = new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0);

        private void MoveAll()
        {
            // button5 moves every Available catalog to Selected.
            Call(form, "button5_MouseClick", Click);
        }

        private List<string> Build()
        {
            // Every dialog the build opens is answered OK.
            return Answering(() => Call(form, "button3_Click", EventArgs.Empty), dialog => dialog.DialogResult = DialogResult.OK);
        }

        /// <summary>
        /// Both helpers yield page records of 2*size+10 characters. For size 0x20 that is 74: in
        /// Data, the ten-character head, 31 copies of the value (62 characters) and 00.
        /// </summary>
        private static string Pad(string record, int size) { return record.PadRight(2 * size + 10, '0'); }
        private static string Data(string head, int value, int size) { return head + string.Concat(Enumerable.Repeat(value.ToString("X2"), size - 1)) + "00"; }

        [Fact]
        public void Opening_lists_saved_order_first_and_preselects_newest_software()
        {
            Catalogs("CATA.S37", "CATB.S37", "CATC.S37");
            File.WriteAllText(Source("ONE.S19"), Loader);
            File.WriteAllText(Source("TWO.S19"), Loader);
            // The newest is the one Directory.GetFiles gives second, so the first is not enough.
            string[] s19 = Directory.GetFiles(Path.Combine(root, "Source_Files"), "*.S19");
            File.SetLastWriteTime(s19[0], new DateTime(2020, 1, 1));
            File.SetLastWriteTime(s19[1], new DateTime(2021, 1, 1));
            // The default list orders the Available list: names that exist come first in list
            // order, GONE.S37 is skipped, and CATB.S37 follows.
            File.WriteAllLines(User("Default_Prog_Files", "Sourcelist.txt"), new[] { "ONE.S19", "CATC.S37", "GONE.S37", "CATA.S37" });

            Open();

            string[] available = Items(Get<ListBox>(form, "LB1"));
            Assert.Equal(new[] { "CATC.S37", "CATA.S37", "CATB.S37" }, available);
            ComboBox software = Get<ComboBox>(form, "comboBox1");
            Assert.Equal(new[] { "ONE.S19", "TWO.S19" }, software.Items.Cast<string>().OrderBy(n => n));
            // The newest S19 is preselected, whichever of the two the default list names.
            Assert.Equal(Path.GetFileName(s19[1]), software.SelectedItem);
            // With no build folder chosen yet, Flash_Dir is Current_Dir.
            Assert.Equal(Current_Dir, form.Flash_Dir);
        }

        [Fact]
        public void Build_folder_options_create_choose_and_restore_a_saved_build()
        {
            Catalogs("CATA.S37", "CATB.S37", "CATC.S37");
            File.WriteAllText(Source("OLD.S19"), Loader);
            File.WriteAllText(Source("NEW.S19"), Loader);
            File.SetLastWriteTime(Source("OLD.S19"), new DateTime(2020, 1, 1));
            Directory.CreateDirectory(User("Saved"));
            // The saved list names software, a missing catalog and a duplicate; restoring it keeps
            // CATC then a single CATA and leaves CATB in Available.
            File.WriteAllLines(User("Saved", "Sourcelist.txt"), new[] { "OLD.S19", "CATC.S37", "NOPE.S37", "CATA.S37", "CATA.S37" });
            Open();
            TextBox name = Get<TextBox>(form, "textBox1");
            ComboBox software = Get<ComboBox>(form, "comboBox1");

            // A new empty folder is created and named in the text box but leaves Flash_Dir alone;
            // choosing Saved, which holds a Sourcelist.txt, moves it.
            Options("Fresh");
            Assert.True(Directory.Exists(User("Fresh")));
            Assert.Equal("Fresh", name.Text);
            Assert.Equal(Current_Dir, form.Flash_Dir);

            string[] listed = Options(null, "Saved");
            // Default_Prog_Files is offered as well; OrderBy because directory order is not fixed.
            Assert.Equal(new[] { "Default_Prog_Files", "Fresh", "Saved" }, listed.OrderBy(n => n));
            Assert.Equal("Saved", name.Text);
            // OLD.S19 is selected although NEW.S19 is newer, because the saved list names it.
            Assert.Equal("OLD.S19", software.SelectedItem);
            Assert.Equal(new[] { "CATC.S37", "CATA.S37" }, Items(Get<ListBox>(form, "LB2")));
            Assert.Equal(new[] { "CATB.S37" }, Items(Get<ListBox>(form, "LB1")));
            Assert.Equal(User_Dir + @"\Saved", form.Flash_Dir);

            // Choosing a folder without a saved list picks the newest software again.
            Options("Fresh");
            Assert.Equal("NEW.S19", software.SelectedItem);
        }

        [Fact]
        public void Build_folder_options_cancel_keeps_an_existing_folder_and_resets_a_vanished_one()
        {
            Directory.CreateDirectory(User("Saved"));
            File.WriteAllLines(User("Saved", "Sourcelist.txt"), new[] { "OLD.S19" });
            Open();
            TextBox name = Get<TextBox>(form, "textBox1");
            Options(null, "Saved");

            // Cancelling while the chosen folder still exists changes nothing.
            Options(null);
            Assert.Equal("Saved", name.Text);
            Assert.Equal(User_Dir + @"\Saved", form.Flash_Dir);

            // Once that folder is gone, cancel clears the name and Flash_Dir, and Build then
            // refuses as it does for the default folder.
            Directory.Delete(User("Saved"), true);
            Options(null);
            Assert.Equal("", name.Text);
            Assert.Equal(Current_Dir, form.Flash_Dir);
            Assert.Equal(new[] { "Message: Please create or select a uniquely named folder under the UserData folder" }, Build());
        }

        [Fact]
        public void Build_writes_the_flash_set()
        {
            SmallSet();
            Open();
            Options("Set");
            // A leftover file shows that Build clears the folder before writing.
            File.WriteAllText(User("Set", "stale.txt"), "old");
            MoveAll();

            Assert.Equal(new[] { "Message: Database Built Successfully!" }, Build());

            Assert.Equal(User_Dir + @"\Set", form.Flash_Dir);
            Assert.False(File.Exists(User("Set", "stale.txt")));
            Assert.Equal(new[] { "LOADER.S19", "Tables.S19", "PAGE1.S19", "LOADER_com.S19" }, File.ReadAllLines(User("Set", "Filelist.txt")));
            // The software comes first, then the Selected catalogs in order, which is the form
            // choosing a saved folder reads back.
            Assert.Equal(new[] { "LOADER.S19", "CATA.S37", "CATB.S37" }, File.ReadAllLines(User("Set", "Sourcelist.txt")));
            Assert.Equal(Loader, File.ReadAllText(User("Set", "LOADER.S19")));
            Assert.Equal(new[]
            {
                "S004000001FB",
                Pad("S123120000FF0004128000000020", 0x20),
                Data("S123122000", 1, 0x20), Data("S123124000", 2, 0x20), Data("S123126000", 3, 0x20),
                Pad("S123128000FFFE0412000412A020", 0x20),
                Pad("S11312A001FF010412D004128010", 0x10),
                Data("S11312B001", 1, 0x10), Data("S11312C001", 2, 0x10),
                Pad("S11312D001FFFF0412A00412E010", 0x10),
            }, File.ReadAllLines(User("Set", "PAGE1.S19")));

            string[] tables = File.ReadAllLines(User("Set", "Tables.S19"));
            // 97 lines: a header and three tables of 32 entries. Slots run from 0xE000 in steps of
            // 4, tags from 0xE080 (0xE000+32*4) in steps of 3, and pages from 0xE0E0 (0xE080+32*3)
            // in steps of 1. So Skip(1), Skip(33) and Skip(65) start the tables, and Skip(31),
            // Skip(63) and Skip(95) reach entries 30 and 31.
            Assert.Equal(97, tables.Length);
            Assert.Equal("S004000000FC", tables[0]);
            // Page, start address and record size: the two catalogs, a filler slot, slots 30 and 31.
            Assert.Equal(new[] { "S107E00004120020FF", "S107E0040412A010FF", "S107E008FF000000FF" }, tables.Skip(1).Take(3));
            Assert.Equal(new[] { "S107E07800E1000BFF", "S107E07C00E40013FF" }, tables.Skip(31).Take(2));
            // Name tags.
            Assert.Equal(new[] { "S106E080434141FF", "S106E083434142FF", "S106E0862E2E2EFF" }, tables.Skip(33).Take(3));
            Assert.Equal(new[] { "S106E0DA53504CFF", "S106E0DD504C4EFF" }, tables.Skip(63).Take(2));
            // Pages.
            Assert.Equal(new[] { "S104E0E000FF", "S104E0E100FF", "S104E0E2FFFF" }, tables.Skip(65).Take(3));
            Assert.Equal(new[] { "S104E0FE06FF", "S104E0FF07FF" }, tables.Skip(95).Take(2));

            // The loader's S1 lines outside 0x1200-0xFFD5, once under each page header 1 to 7.
            string[] kept = { "S1130400000000000000000000000000000000E8", "S113FFE02222222222222222222222222222222200" };
            var com = new List<string>();
            for (int pn = 1; pn < 8; pn++)
            {
                // The checksum is 0xFC-pn; pn 1 gives S004000001FB, the header PAGE1 also starts
                // with.
                com.Add("S00400000" + pn + (0xFC - pn).ToString("X2"));
                com.AddRange(kept);
            }
            Assert.Equal(com, File.ReadAllLines(User("Set", "LOADER_com.S19")));
        }

        [Fact]
        public void Build_moves_a_large_catalog_on_to_0xF000_and_then_to_page_8()
        {
            // 1870 records of 0x20 bytes, more than page 1 holds from 0x1220.
            Catalog("CATL.S37", "43414C", 0x20, 1870);
            File.WriteAllText(Source("LOADER.S19"), Loader);
            Open();
            Options("Big");
            MoveAll();

            Build();

            Assert.Equal(new[] { "LOADER.S19", "Tables.S19", "PAGE1.S19", "PAGE2.S19", "LOADER_com.S19" }, File.ReadAllLines(User("Big", "Filelist.txt")));
            // 1742 data records fill 0x1220-0xEBDF, 124 more fill 0xF020-0xFF9F, 4 go to page 8.
            string[] page1 = File.ReadAllLines(User("Big", "PAGE1.S19"));
            // 1871 lines: 1 page header, then 1744 lines (part header, 1742 records, trailer at
            // 0xEBE0), then 126 lines (header at 0xF000, 124 records, trailer at 0xFFA0).
            Assert.Equal(1871, page1.Length);
            Assert.Equal(Pad("S123120000FF0004EBE000000020", 0x20), page1[1]);
            Assert.Equal(Pad("S123EBE000FFFD04120004F00020", 0x20), page1[1744]);
            Assert.Equal(Pad("S123F00000FF0204FFA004EBE020", 0x20), page1[1745]);
            Assert.Equal(Pad("S123FFA000FFFD04F00008120020", 0x20), page1[1870]);
            string[] page2 = File.ReadAllLines(User("Big", "PAGE2.S19"));
            // Page 2 holds its page header, a part header at 0x1200, the last four records and a
            // trailer at 0x12A0.
            Assert.Equal(7, page2.Length);
            Assert.Equal("S004000002FA", page2[0]);
            Assert.Equal(Pad("S123120000FF020812A004FFA020", 0x20), page2[1]);
            // The first record on page 2 is record 1866, so its value is 1867 & 0xFF.
            Assert.Equal(Data("S123122000", 1867 & 0xFF, 0x20), page2[2]);
            Assert.Equal(Pad("S12312A000FFFF0812000812C020", 0x20), page2[6]);
        }

        [Fact]
        public void Build_twice_in_one_run_writes_the_same_flash_set()
        {
            SmallSet();
            Open();
            Options("Twice");
            MoveAll();

            Build();
            string[] first = File.ReadAllLines(User("Twice", "PAGE1.S19"));
            // The build state lives in static fields, so a second build in the same run must write
            // the same page again.
            Build();

            Assert.Equal(Pad("S123120000FF0004128000000020", 0x20), first[1]);
            Assert.Equal(first, File.ReadAllLines(User("Twice", "PAGE1.S19")));
        }

        [Fact]
        public void Build_refuses_the_default_folder_an_empty_selection_and_no_software()
        {
            Catalogs("CATA.S37");
            Open();

            // Folder, catalog selection and software are checked in that order, and each refusal
            // leaves no build files behind.
            Assert.Equal(new[] { "Message: Please create or select a uniquely named folder under the UserData folder" }, Build());
            Assert.False(File.Exists(User("Default_Prog_Files", "Filelist.txt")));

            Options("Set");
            Assert.Equal(new[] { "Message: You must select at least one catalog" }, Build());
            Assert.Empty(Directory.GetFiles(User("Set")));

            MoveAll();
            // No S19 exists, so the software box stays empty once catalogs are chosen.
            Assert.Equal(new[] { "Did You Forget?: Please select Software Version" }, Build());
            Assert.False(File.Exists(User("Set", "PAGE1.S19")));
            Assert.Equal(Current_Dir, form.Flash_Dir);
        }

        [Fact]
        public void Move_all_and_drag_between_and_within_the_lists()
        {
            Catalogs("CATA.S37", "CATB.S37", "CATC.S37", "CATD.S37", "CATE.S37");
            Open();
            ListBox LB1 = Get<ListBox>(form, "LB1"), LB2 = Get<ListBox>(form, "LB2");
            string[] all = Items(LB1);

            // button5 and button6 move the whole list across and keep its order.
            MoveAll();
            Assert.Empty(Items(LB1));
            Assert.Equal(all, Items(LB2));
            Call(form, "button6_MouseClick", Click);
            Assert.Equal(all, Items(LB1));
            Assert.Empty(Items(LB2));
            MoveAll();

            // Drag the last one back to Available.
            LB2.SelectedIndex = 4;
            Call(form, "LB1_DragDrop", Drop(all[4]));
            Assert.Equal(new[] { all[4] }, Items(LB1));

            // Drag the second onto the fourth inside Selected: it is inserted there, then its old
            // slot goes.
            System.Drawing.Rectangle from = LB2.GetItemRectangle(1), to = LB2.GetItemRectangle(3);
            LB2.SelectedIndex = 1;
            // These fields are set as a MouseDown on item 1 of LB2 would set them.
            Set(form, "LB2_Drag_X", from.X + 5);
            Set(form, "LB2_Drag_Y", from.Y + 2);
            Set(form, "Item_Index_Source", LB2.IndexFromPoint(from.X + 5, from.Y + 2));
            Moved(0, to.Y - from.Y);
            Call(form, "LB2_DragDrop", Drop(all[1]));
            Assert.Equal(new[] { all[0], all[2], all[1], all[3] }, Items(LB2));

            // Drag the one in Available onto the second item of Selected.
            LB1.SelectedIndex = 0;
            Set(form, "LB1_Drag_X", 5);
            Set(form, "LB1_Drag_Y", 2);
            // LB1 and LB2 coordinates differ by their Locations, so this movement carries the drag
            // start in LB1 onto item 1 of LB2.
            Moved(LB2.Location.X - LB1.Location.X, LB2.GetItemRectangle(1).Y + LB2.Location.Y - LB1.Location.Y);
            Call(form, "LB2_DragDrop", Drop(all[4]));
            Assert.Equal(new[] { all[0], all[4], all[2], all[1], all[3] }, Items(LB2));
            Assert.Empty(Items(LB1));
        }

        private static DragEventArgs Drop(string item)
        {
            return new DragEventArgs(new DataObject(DataFormats.Text, item), 0, 0, 0, DragDropEffects.Move, DragDropEffects.Move);
        }

        // The screen position a MouseDown records, placed so the mouse has moved by (dx, dy) since.
        private void Moved(int dx, int dy)
        {
            // Recording the live position minus the offset makes a later MousePosition reading,
            // with the mouse held still, come out dx and dy away.
            Set(form, "Screen_Mouse_Drag_X", Control.MousePosition.X - dx);
            Set(form, "Screen_Mouse_Drag_Y", Control.MousePosition.Y - dy);
        }

        [Fact]
        public void Done_warns_about_a_folder_without_a_build_and_closes_after_one()
        {
            Catalogs("CATA.S37");
            File.WriteAllText(Source("LOADER.S19"), Loader);
            Open();
            Options("Set");

            // Answering No to the notice keeps the form open.
            List<string> said = Answering(() => Call(form, "button4_Click", EventArgs.Empty), dialog => dialog.DialogResult = DialogResult.No);
            Assert.Equal(new[] { "Notice: The selected folder 'Set' is empty,\na build has not been performed.\nDo you still want to close this form?" }, said);
            Assert.False(form.IsDisposed);

            MoveAll();
            Build();
            // After a build the folder is not empty, so Done asks nothing and closes the form.
            Assert.Empty(Answering(() => Call(form, "button4_Click", EventArgs.Empty), dialog => dialog.DialogResult = DialogResult.No));
            Assert.True(form.IsDisposed);
        }
    }
}
