/*
 * Keeps a combo box of numeric strings in step with an integer, SelectedNum, and raises
 * PropertyChanged so the number can be bound. Setting SelectedNum selects the item whose text
 * parses to that number. If no item matches, it adds the number, re-sorts the list ascending and
 * selects it. Choosing an item in the list goes the other way: the SelectedIndexChanged handler
 * attached in InitializeComponent parses the item's text into the number.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Zenvitor.ScreenRecorder.Controls
{
    public class ToolStripNumberComboBox : ToolStripComboBox, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        /// <summary>
        /// Starts at 0, so setting SelectedNum to 0 before any selection neither adds nor selects
        /// an item.
        /// </summary>
        private int selectedNum = 0;
        public int SelectedNum
        {
            get
            {
                return selectedNum;
            }
            set
            {
                if (selectedNum != value)
                {
                    selectedNum = value;
                    OnSelectedNumChanged();
                }
            }
        }

        public ToolStripNumberComboBox() : base()
        {
            // The handler is attached first so that this initial selection also sets SelectedNum.
            InitializeComponent();
            if (Items.Count > 0)
            {
                SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Compares numerically and skips items whose text is not an integer, so 8 matches an item
        /// "08".
        /// </summary>
        public bool HasNum(int num)
        {
            foreach (object obj in Items)
            {
                int value = 0;
                //Try to parse item as int value
                if (int.TryParse(obj.ToString(), out value))
                {
                    if (value == num)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private void OnSelectedNumChanged()
        {
            UpdateSelectedItem();
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("SelectedNum"));
            }
        }

        private void UpdateSelectedItem()
        {
            string strNum = selectedNum.ToString();
            for (int i = 0; i < Items.Count; ++i)
            {
                // Items are matched by number, so an item "08" matches 8 and is not added again.
                int value = 0;
                if (int.TryParse(Items[i].ToString(), out value) && value == selectedNum)
                {
                    SelectedIndex = i;
                    return;
                }
            }

            //No such item
            //Add it
            Items.Add(strNum);
            //resort
            SortItems();
            //Reselect item
            for (int i = 0; i < Items.Count; ++i)
            {
                // SortItems has rewritten every item in canonical form, so the number's own string
                // finds the added item's new position.
                if (Items[i].ToString() == strNum)
                {
                    SelectedIndex = i;
                    return;
                }
            }
        }

        //Add items in ascending order
        private void SortItems()
        {
            // SortedList.Add throws on a repeated key, so two items parsing to one number, such as
            // "8" and "08", make this throw. Non-integer items are dropped, and the rest are
            // rewritten canonically, "08" becoming "8".
            SortedList<int, int> sortedList = new SortedList<int, int>();
            
            for (int i = 0; i < Items.Count; ++i)
            {
                int value = 0;
                //Try to parse item as int value
                if (int.TryParse(Items[i].ToString(), out value))
                {
                    sortedList.Add(value, value);
                }
            }
            Items.Clear();
            foreach (KeyValuePair<int, int> value in sortedList)
            {
                Items.Add(value.Key.ToString());
            }
        }

        private void ToolstripNumberComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            int number = 0;
            if (SelectedIndex != -1 && int.TryParse(Items[SelectedIndex].ToString(), out number))
            {
                // Writes the field, not the property, so the setter's search-and-select does not
                // rerun from inside a selection change.
                selectedNum = number;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("SelectedNum"));
                }
            }
        }

        private System.ComponentModel.IContainer components;

        private void InitializeComponent()
        {
            this.SelectedIndexChanged += new System.EventHandler(this.ToolstripNumberComboBox_SelectedIndexChanged);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
