/*
 * A ListView preset to single-selection Details view with Property and Value columns.
 */
namespace StateMirror
{
	using System.Windows.Forms;

	public class PropertyListView : ListView
	{
		private ColumnHeader _colHdrPropName;
		private ColumnHeader _colHdrPropValue;

		private void InitializeComponent()
		{
			_colHdrPropName = new ColumnHeader();
			_colHdrPropValue = new ColumnHeader();
			_colHdrPropName.Text = "Property";
			_colHdrPropName.Width = 140;
			_colHdrPropValue.Text = "Value";
			_colHdrPropValue.Width = 160;
			Columns.AddRange(new ColumnHeader[] {
													_colHdrPropName,
													_colHdrPropValue});
			GridLines = false;
			HideSelection = false;
			LabelWrap = false;
			MultiSelect = false;
			View = View.Details;
		}

		public PropertyListView()
		{
			InitializeComponent();
		}
	}
}
