/*
 * Builds the row view for one backup entry, with the bound backup name on the left and its date on
 * the right.
 */
namespace liangleme
{
    public partial class SettingsPage : ContentPage
    {

		private sealed class BackupItemTemplate
		{
			internal object LoadDataTemplate()
			{
				// The name column takes the leftover width, while the date column is only as wide
				// as its text.
				Grid grid = new Grid
				{
					Padding = new Thickness(10.0),
					ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto))
				};

				Label nameLabel = new Label
				{
					FontSize = 14.0,
					VerticalOptions = LayoutOptions.Center
				};
				nameLabel.SetBinding(Label.TextProperty, "BackupName");
				grid.Children.Add(nameLabel);

				Label dateLabel = new Label
				{
					FontSize = 12.0,
					TextColor = Colors.Gray,
					VerticalOptions = LayoutOptions.Center
				};
				dateLabel.SetBinding(Label.TextProperty, "BackupDate");
				// Without this, the date label would sit in column 0 on top of the name.
				Grid.SetColumn(dateLabel, 1);
				grid.Children.Add(dateLabel);

				return grid;
			}
		}

	}
}
