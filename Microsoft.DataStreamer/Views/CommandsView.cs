/*
 * Builds a table of the manifest's commands. The view spans one header row plus one row per
 * command, and each command gets a child view on its own row. Render writes the three header
 * labels, then lets the base render the children. An edit in a command row runs that command with
 * no argument and writes OK or the failure message into the row's third column.
 */
using Microsoft.DataStreamer.Core;
using Microsoft.DataStreamer.Data;

namespace Microsoft.DataStreamer.Views
{
    /// <summary>
    /// Lists the manifest's commands under a header row, one a row: name, description and result.
    /// Typing in a command's row runs it through the command service and shows the result.
    /// </summary>
    public class CommandsView : ViewObject
    {
        private readonly ILocalizedContent _localization;

        public CommandsView(DataSourceManifest manifest, IWorksheet worksheet, ILocalizedContent localization,
            ICommandService commandService, int row, int column, int numColumns)
            : base(worksheet, row, column, 1 + manifest.Commands.Count, numColumns)
        {
            _localization = localization;
            // Command i goes on row row + 1 + i, so with the table at row 1 the first command is
            // on row 2.
            for (var i = 0; i < manifest.Commands.Count; i++)
            {
                Children.Add(new CommandView(worksheet, row + 1 + i, column, numColumns, manifest.Commands[i], commandService));
            }
        }

        public override void Render()
        {
            Cells.SetCellValue(Row, Column, _localization["Commands_Command"]);
            Cells.SetCellValue(Row, Column + 1, _localization["Commands_Description"]);
            Cells.SetCellValue(Row, Column + 2, _localization["Commands_Result"]);
            base.Render();
        }

        private class CommandView : ViewObject
        {
            private readonly DataSourceManifest.Command _command;

            internal CommandView(IWorksheet worksheet, int row, int column, int numColumns,
                DataSourceManifest.Command command, ICommandService commandService)
                : base(worksheet, row, column, 1, numColumns)
            {
                _command = command;
                // The changed cell's row, column and typed text are not used; any edit in the row
                // runs the command.
                OnChange = async (r, c) =>
                {
                    var result = await commandService.ExecuteCommand(_command.Name, null);
                    // A successful run shows OK; otherwise the command's message is shown as
                    // given.
                    Cells.SetCellValue(Row, Column + 2, result.Success ? "OK" : result.Message);
                };
            }

            /// <summary>
            /// Writes only the name and description; the result column is written by the change
            /// handler.
            /// </summary>
            public override void Render()
            {
                Cells.SetCellValue(Row, Column, _command.Name);
                Cells.SetCellValue(Row, Column + 1, _command.Description);
            }
        }
    }
}
