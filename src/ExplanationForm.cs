namespace APODWallpaper {
	using System.Windows.Forms;
	
	/// <summary>
	/// ExplanationForm shows the explanation that accompanies the last APOD image.
	/// </summary>
	public class ExplanationForm : Form {
	
		private TextBox explanationTextBox;
		
		public ExplanationForm() {
			explanationTextBox = new TextBox();
			explanationTextBox.Name = "explanationTextBox";
			explanationTextBox.Multiline = true;
			explanationTextBox.ReadOnly = true;
			explanationTextBox.WordWrap = true;
			explanationTextBox.ScrollBars = ScrollBars.Vertical;
			explanationTextBox.Dock = DockStyle.Fill;
			Controls.Add(explanationTextBox);
			ClientSize = new System.Drawing.Size(480, 360);
			Text = "APOD Explanation";
		}
		
		/// <summary>
		/// Shows the explanation, the html fragment that APOD builds.
		/// </summary>
		public void setText(string text) {
			explanationTextBox.Text = text;
		}
	}
}
