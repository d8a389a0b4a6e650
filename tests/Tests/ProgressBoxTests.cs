/*
 * Tests CProgressBox on a bare ListView and status Label, with a logger made without running its
 * constructor, so no storage manager is needed. Rows come from AddItem, and Cell reads them:
 * column 1 holds the step's status and column 3 its percentage.
 */
using System.Linq;
using System.Windows.Forms;
using IxmeZo.Utility.StorageUtility.StorageInitializer;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The step list rules of CProgressBox that the storage initializer rests on.
	/// </summary>
	public class ProgressBoxTests
	{
		private readonly ListView list = new ListView();
		private readonly Label status = new Label();
		private readonly CProgressBox box;

		public ProgressBoxTests()
		{
			box = new CProgressBox(Loggers.Unconnected(), list, status);
		}

		private string Cell(int row, int column)
		{
			return list.Items[row].SubItems[column].Text;
		}

		[Fact]
		public void AnIncrementIsAddedAndCappedAtOneHundred()
		{
			box.AddItem("step", "", "10:00:00", "40%");
			// 40% plus 15% gives 55%; adding 50% more would be 105%, which is held at 100%.
			box.UpdatePercentage("step", "+15%");
			Assert.Equal("55%", Cell(0, 3));
			box.UpdatePercentage("step", "+50%");
			Assert.Equal("100%", Cell(0, 3));
		}

		[Fact]
		public void TheListIsBusyWhileAStepIsBelowOneHundredPercent()
		{
			box.AddItem("first", "", "10:00:00", "100%");
			Assert.False(box.isBusy());
			Assert.Equal("Idle", status.Text);
			box.AddItem("second", "", "10:00:01", "0%");
			Assert.True(box.isBusy());
			Assert.Equal("Busy", status.Text);
			box.UpdatePercentage("second", 100);
			Assert.False(box.isBusy());
		}

		[Fact]
		public void AnErrorMarksItsStepAndAbortsTheLaterOnes()
		{
			box.AddItem("first", "Done", "10:00:00", "100%");
			box.AddItem("second", "", "10:00:01", "30%");
			box.AddItem("third", "", "10:00:02", "0%");
			// The failing step takes the message and an empty percentage, every later step becomes
			// Aborted, and the list is no longer busy.
			box.ErrorInStep("second", "No disks");
			Assert.Equal(new[] { "Done", "No disks", "Aborted" }, Enumerable.Range(0, 3).Select(row => Cell(row, 1)));
			Assert.Equal("", Cell(1, 3));
			Assert.False(box.isBusy());
			Assert.Equal("Idle", status.Text);
		}
	}
}
