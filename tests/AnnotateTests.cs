using System.Collections.Generic;
using System.Linq;
using Xunit;
using Zenvitor.ScreenRecorder.Controls;

namespace Tests
{
    public class AnnotateTests
    {
        [Fact]
        public void NumberComboBoxAddsMissingNumbersSortedAndFollowsTheSelection()
        {
            using (ToolStripNumberComboBox box = new ToolStripNumberComboBox())
            {
                box.Items.AddRange(new object[] { "2", "08", "x", "16" });
                List<string> changes = new List<string>();
                box.PropertyChanged += (s, e) => changes.Add(e.PropertyName);

                box.SelectedNum = 4;
                Assert.Equal(new[] { "2", "4", "8", "16" }, box.Items.Cast<object>().Select(o => o.ToString()).ToArray());
                Assert.Equal(1, box.SelectedIndex);
                Assert.Contains("SelectedNum", changes);
                Assert.True(box.HasNum(8));
                Assert.False(box.HasNum(3));

                box.SelectedNum = 8;
                Assert.Equal(4, box.Items.Count);
                Assert.Equal(2, box.SelectedIndex);

                box.SelectedIndex = 3;
                Assert.Equal(16, box.SelectedNum);
            }
        }
    }
}
