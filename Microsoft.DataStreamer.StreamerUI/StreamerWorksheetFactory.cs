/*
 * Creates, caches and disposes the add-in's five worksheets: Data In, Data Out, Settings, Manifest
 * and Commands. Each public sheet property calls InitializeWorksheets when its field is null; that
 * method first decides how the active data source's manifest is produced, then, under a lock with
 * a timeout, creates missing sheets in a fixed chain where each is placed relative to the one made
 * before it, and finally hands all five to the workbook. Workbook must be set before any sheet is
 * requested, since creation, lookup and deletion go through Workbook.Implementation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.DataStreamer.Core;
using Microsoft.DataStreamer.Data;
using Microsoft.DataStreamer.Views;

namespace Microsoft.DataStreamer.StreamerUI
{
    public class StreamerWorksheetFactory : IStreamerWorksheetFactory
    {
        private readonly ILocalizedContent _localization;
        private readonly ISynchronizationContext _syncContext;
        private readonly IUserNotification _userNotification;

        public StreamerWorksheetFactory(ILocalizedContent localization, IUserNotification userNotification,
            ISynchronizationContext syncContext)
        {
            _localization = localization;
            _syncContext = syncContext;
            _userNotification = userNotification;
        }

        /// <summary>
        /// Not set by the constructor; every sheet creation, lookup and deletion below goes through
        /// it.
        /// </summary>
        public StreamerWorkbook Workbook { get; set; }

        public IDataWorksheet DataInWorksheet
        {
            get
            {
                // If InitializeWorksheets returns early because the lock stayed busy, or the sheet
                // could not be created, the field is still null and null is returned.
                if (_worksheetDataIn == null)
                {
                    InitializeWorksheets();
                }

                return _worksheetDataIn;
            }
        }

        public IDataWorksheet DataOutWorksheet
        {
            get
            {
                if (_worksheetDataOut == null)
                {
                    InitializeWorksheets();
                }

                return _worksheetDataOut;
            }
        }


        public ISettingsWorksheet SettingsWorksheet
        {
            get
            {
                if (_worksheetSettings == null)
                {
                    InitializeWorksheets();
                }

                return _worksheetSettings;
            }
        }

        public IWorksheet ManifestWorksheet
        {
            get
            {
                if (_worksheetManifest == null)
                {
                    InitializeWorksheets();
                }

                return _worksheetManifest;
            }
        }

        public IWorksheet CommandsWorksheet
        {
            get
            {
                if (_worksheetCommands == null)
                {
                    InitializeWorksheets();
                }

                return _worksheetCommands;
            }
        }

        /// <summary>
        /// Only checks the field, without triggering creation as the SettingsWorksheet property
        /// would.
        /// </summary>
        public bool HaveSettingsWorksheet => _worksheetSettings != null;

        /// <summary>
        /// Reports the Data Out sheet without creating it, unlike the DataOutWorksheet property.
        /// </summary>
        public bool HaveDataOutWorksheet(out IDataWorksheet dataOut)
        {
            if (_worksheetDataOut != null)
            {
                dataOut = _worksheetDataOut;
                return true;
            }

            dataOut = null;
            return false;
        }

        public void DisposeWorksheets()
        {
            // Each field takes the result of SafeDispose; if that is null, the next property read
            // builds the sheet again.
            _worksheetDataIn = _worksheetDataIn.SafeDispose();
            _worksheetDataOut = _worksheetDataOut.SafeDispose();
            _worksheetManifest = _worksheetManifest.SafeDispose();
            _worksheetCommands = _worksheetCommands.SafeDispose();
        }

        /// <summary>
        /// The name is compared against the cached sheets in order, and at most one of them is
        /// disposed.
        /// </summary>
        public async Task DisposeWorksheet(string name)
        {
            if (name == _worksheetDataIn?.Name)
            {
                // Before Data In goes away, all sources are disconnected and the ribbon is
                // refreshed.
                await Workbook.DisconnectAll();
                Workbook.UpdateRibbon();
                _worksheetDataIn = _worksheetDataIn.SafeDispose();
            }
            else if (name == _worksheetDataOut?.Name)
            {
                _worksheetDataOut = _worksheetDataOut.SafeDispose();
            }
            else if (name == _worksheetManifest?.Name)
            {
                _worksheetManifest = _worksheetManifest.SafeDispose();
            }
            else if (name == _worksheetCommands?.Name)
            {
                _worksheetCommands = _worksheetCommands.SafeDispose();
            }
        }

        #region Helper Methods

        private void InitializeWorksheet(WorksheetInfo info, bool create, ref IWorksheet worksheet,
            Func<IWorksheet, ViewObject> createView = null)
        {
            // Wraps a plain sheet as an EditableWorksheet, optionally gives it a view built from
            // that wrapper, and renders it; no before sheet is passed, so placement is left to
            // CreateWorksheet.
            InitializeWorksheet<IWorksheet>(info, create, ref worksheet, null,
                (officeWorksheet, created) =>
                {
                    var result = new EditableWorksheet(Workbook, officeWorksheet, _localization, _syncContext);
                    if (createView != null)
                    {
                        result.View = createView(result);
                    }

                    result.Render();
                    return result;
                });
        }

        private bool InitializeWorksheet<T>(WorksheetInfo info, bool create, ref T worksheet, IWorksheet before,
            Func<IWorksheetImpl, bool, T> fnCreateWorksheet)
            where T : class, IWorksheet
        {
            // info.Title and info.TabName are localization keys; the localized title and
            // info.AltTitle are what CreateWorksheet and DeleteWorksheet receive.
            var title = _localization[info.Title];

            // With create true, a sheet is made only when the cached wrapper is null; with create
            // false, a cached wrapper is disposed, and if there is none, the sheet with that title
            // is deleted from the workbook.
            if (create)
            {
                if (worksheet == null)
                {
                    var newWs = Workbook.Implementation.CreateWorksheet(title, info.AltTitle, before?.Implementation, out var created);
                    // A failed creation shows an error and leaves the field null.
                    if (newWs == null)
                    {
                        _userNotification.Error("Workbook_CantCreateWorksheet", title);
                        return false;
                    }

                    worksheet = fnCreateWorksheet(newWs, created);
                    newWs.Name = _localization[info.TabName];
                }
            }
            else if (worksheet != null)
            {
                worksheet = worksheet.SafeDispose();
            }
            else
            {
                Workbook.Implementation.DeleteWorksheet(title, info.AltTitle);
            }

            return true;
        }

        public void InitializeWorksheets()
        {
            var dataInCreated = false;

            var addManifest = true;

            // Three manifest cases: a Data In sheet without a Manifest sheet overrides the
            // manifest with the channel count from the settings sheet and keeps the Manifest sheet
            // out; a file source with both sheets overrides it the same way but keeps the Manifest
            // sheet; any other case generates a new manifest.
            if (Workbook.Implementation.FindWorksheet(DataInWorksheetInfo) != null &&
                        Workbook.Implementation.FindWorksheet(ManifestWorksheetInfo) == null)
            {
                Workbook.ActiveDataSource?.ManifestService.OverrideManifest(ChannelsCountInSheet());
                addManifest = false;
            }
            else if (Workbook.ActiveDataSource?.DataSource is FileDataSource &&
                Workbook.Implementation.FindWorksheet(DataInWorksheetInfo) != null &&
                        Workbook.Implementation.FindWorksheet(ManifestWorksheetInfo) != null)
            {
                Workbook.ActiveDataSource?.ManifestService.OverrideManifest(ChannelsCountInSheet());
                addManifest = true;
            }
            else
            {
                Workbook.ActiveDataSource?.ManifestService.GenerateNew();
            }
            
            var manifest = Workbook.ActiveDataSource?.Manifest;
            var haveManifest = manifest != null;
            // haveCommands is true only for a manifest with at least one command; a null manifest
            // or command list gives false.
            var haveCommands = manifest?.Commands?.Count > 0;

            // The lock is taken only when some needed sheet is missing; the Manifest sheet counts
            // as needed only when it will be added and a manifest exists.
            if (_worksheetDataIn == null ||
                _worksheetDataOut == null ||
                _worksheetSettings == null ||
                (addManifest && haveManifest && _worksheetManifest == null) ||
                (haveCommands && _worksheetCommands == null))
            {
                // When another thread still holds the lock after 3000 ms, no sheet is made here.
                if (!Monitor.TryEnter(_worksheetLock, 3000))
                {
                    return;
                }
                try
                {
                    // Each later call passes the sheet made just before it as its before argument:
                    // Manifest gets Commands when there are commands, Settings gets Manifest when
                    // there is a manifest, Data Out gets Settings, Data In gets Data Out, so
                    // creation runs from Commands down to Data In. With no commands the create
                    // flag is false, and an existing Commands sheet is disposed or deleted
                    // instead.
                    InitializeWorksheet(CommandsWorksheetInfo, haveCommands, ref _worksheetCommands,
                        worksheet => new CommandsView(manifest, worksheet, _localization,
                            Workbook.ActiveDataSource?.CommandService, 1, 1, 3));

                    // When addManifest is false the Manifest sheet is left as it is, neither
                    // created nor removed.
                    if (addManifest)
                    {
                        InitializeWorksheet(ManifestWorksheetInfo, haveManifest, ref _worksheetManifest,
                            haveCommands ? _worksheetCommands : null,
                            (officeWorksheet, created) =>
                                new ManifestWorksheet(Workbook, officeWorksheet, _localization, _syncContext, created));
                    }

                    // Settings is created once; unlike Commands and Manifest, this call never asks
                    // for it to be removed.
                    if (_worksheetSettings == null)
                    {
                        InitializeWorksheet(SettingsWorksheetInfo, true, ref _worksheetSettings,
                            haveManifest ? _worksheetManifest : null,
                            (officeWorksheet, created) =>
                                new SettingsWorksheet(Workbook, officeWorksheet, _localization, _syncContext, created));
                    }

                    InitializeWorksheet(DataOutWorksheetInfo, true, ref _worksheetDataOut, _worksheetSettings,
                        (officeWorksheet, created) =>
                            new DataOutWorksheet(Workbook, officeWorksheet, _localization,
                                Workbook.ActiveDataSource?.CommandService, _syncContext, created));

                    // dataInCreated takes the created flag from CreateWorksheet through the
                    // lambda; it stays false when Data In already existed and no lambda runs.
                    InitializeWorksheet(DataInWorksheetInfo, true, ref _worksheetDataIn, _worksheetDataOut,
                        (officeWorksheet, created) =>
                            new DataInWorksheet(Workbook, officeWorksheet, _localization, _syncContext,
                                dataInCreated = created));

                    // The workbook receives all five sheets keyed by class name, any of which may
                    // be null, together with Data In and whether it was newly created.
                    Workbook.OnInitializeWorksheets(new Dictionary<string, IWorksheet>
                    {
                        {nameof(DataInWorksheet), _worksheetDataIn},
                        {nameof(DataOutWorksheet), _worksheetDataOut},
                        {nameof(SettingsWorksheet), _worksheetSettings},
                        {nameof(ManifestWorksheet), _worksheetManifest},
                        {nameof(CommandsWorksheet), _worksheetCommands}
                    }, _worksheetDataIn, dataInCreated);
                }
                finally
                {
                    Monitor.Exit(_worksheetLock);
                }
            }
        }

        private int? ChannelsCountInSheet()
        {
            // Reads the channel count from a named cell on the settings sheet. A missing sheet, an
            // empty value or one that is not an integer gives null.
            const string channelsCount = "DataChannelCountSetting";
            // A cell holding 8 gives 8, while 8.5 or text gives null.
            var setting = Workbook.Implementation.FindWorksheet(SettingsWorksheetInfo)?.GetCellValue(channelsCount)
                ?.ToString();
            int? result = null;
            if (int.TryParse(setting, out var count))
            {
                result = count;
            }

            return result;
        }

        #endregion

        #region Members

        /// <summary>
        /// Title and TabName are localization keys resolved through _localization; AltTitle is a
        /// fixed name passed alongside the localized title.
        /// </summary>
        public static WorksheetInfo CommandsWorksheetInfo = new WorksheetInfo
        {
            Title = "DataOut_DeviceManifest_Commands",
            AltTitle = "Commands",
            TabName = "DataOut_DeviceManifest_Commands"
        };

        public static WorksheetInfo ManifestWorksheetInfo = new WorksheetInfo
        {
            Title = "Manifest_TabTitle",
            AltTitle = "Manifest",
            TabName = "Manifest_TabTitle"
        };

        public static WorksheetInfo SettingsWorksheetInfo = new WorksheetInfo
        {
            Title = "DataStreamerExcelManagerSettingsTabTitle",
            AltTitle = "Settings",
            TabName = "DataStreamerExcelManagerSettingsTabTitle"
        };

        public static WorksheetInfo DataOutWorksheetInfo = new WorksheetInfo
        {
            Title = "DataStreamerExcelManagerDataOutTabTitle",
            AltTitle = "Data Out",
            TabName = "DataStreamerExcelManagerDataOutTabTitle"
        };

        public static WorksheetInfo DataInWorksheetInfo = new WorksheetInfo
        {
            Title = "DataStreamerExcelManagerDataInTabTitle",
            AltTitle = "Data In",
            TabName = "DataStreamerExcelManagerDataInTabTitle"
        };

        
        /// <summary>
        /// Guards sheet creation in InitializeWorksheets; the lazy properties read the fields
        /// without taking it.
        /// </summary>
        private readonly object _worksheetLock = new object();
        private ISettingsWorksheet _worksheetSettings;
        private DataInWorksheet _worksheetDataIn;
        private IDataWorksheet _worksheetDataOut;
        private IWorksheet _worksheetManifest;
        private IWorksheet _worksheetCommands;

        #endregion
    }
}
