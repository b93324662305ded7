/*
 * Drives a form button tied to a form function found by the button's PFPFID. Enabled, IsVisible,
 * icon and colour are all worked out from that function and from the current record of its data
 * source. A handler on current-record changes, along with begin and end edit, refreshes those
 * bindings and recomputes the opacity. In offline mode, opacity also reflects whether the form
 * cache holds data for the button's target.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace FENDANIA
{
    public class ButtonDataContext : ViewDataContext<DataModel.Button>
    {
        private float opacity;

        public ButtonDataContext(FormPageAdapter formPage, DataModel.Button button) : base(formPage, button)
        {
            Opacity = 1;

            // Only a change to the function's own data source (matching DSPFID) triggers a
            // refresh; changes to other data sources are ignored.
            PageAdapter.CurrencyManager.OnCurrentRecordChanged += async (s, e) =>
            {
                var function = this.PageAdapter.Form.Functions.Find((f) => f.PFPFID == this.DataItem.PFPFID);
                if (function != null && e.DSPFID == function.DSPFID)
                {
                    await RaiseDataPropertiesChanged();
                }
            };

            UpdateOpacity();
        }

        public override async Task RaiseDataPropertiesChanged()
        {
            this.RaisePropertyChanged("Enabled");
            this.RaisePropertyChanged("IsVisible");
            await UpdateOpacity();
        }

        public Command Command
        {
            get
            {
                return new Command(async (arg) =>
                {
                    await PageAdapter.ExecuteFunction(this.DataItem.PFPFID, this.DataItem.Caption);
                });
            }
        }

        public Color FunctionColor
        {
            get
            {
                // The colour comes from the function's hex string through Color.FromHex.
                return Color.FromHex(PageAdapter.Form.Functions.Find((f) => f.PFPFID == this.DataItem.PFPFID).FunctionColorHex);
            }
        }

        public float Opacity
        {
            get
            {
                return opacity;
            }
            set
            {
                opacity = value;
                RaisePropertyChanged("Opacity");
            }
        }

        public override bool AllowCurrentRecordNavigation(string DSPFID)
        {
            return true;
        }

        /// <summary>
        /// Enabled buttons start at full opacity and disabled ones at 0.1. Offline, an enabled
        /// button is dimmed again to 0.1 unless the form cache has data for this PFPFID and the
        /// current record's master id.
        /// </summary>
        private async Task UpdateOpacity()
        {
            Opacity = IsEnabled ? 1f : 0.1f;

            if (IsEnabled && PageAdapter.MainNavigationPage.NavigationContext.OfflineMode)
            {
                var function = PageAdapter.Form.Functions.Find((f) => f.PFPFID == this.DataItem.PFPFID);
                // Functions of type 2 skip the cache lookup and keep full opacity offline.
                if (function.FunctionType == 2) return; // pageNavigation not needed offline
                string recordMasterId = null;

                // With no data source or no current record, recordMasterId stays null and the
                // cache is queried with null.
                if (!string.IsNullOrEmpty(function.DSPFID) && PageAdapter.CurrencyManager.GetCurrentRecord(function.DSPFID) != null)
                {
                    recordMasterId = function.GetRecordMasterId(PageAdapter.CurrencyManager.GetCurrentRecord(function.DSPFID));
                }

                var hasData = await ((App)Application.Current).QISession.FormCache.HasFormData(this.DataItem.PFPFID, recordMasterId);
                Opacity = hasData ? 1 : 0.1f;
            }
        }

        public override bool IsEnabled
        {
            get
            {
                return Enabled;
            }
        }

        /// <summary>
        /// Evaluation order: no function means disabled. Without a data source or a current record,
        /// the button is enabled. With a bound record, an enable expression wins if one is set;
        /// otherwise type 1 is enabled and type 2 depends on its special type.
        /// </summary>
        public bool Enabled
        {
            get
            {

                var function = this.PageAdapter.Form.Functions.Find((f) => f.PFPFID == this.DataItem.PFPFID);

                if (function == null) return false;

                if (!string.IsNullOrEmpty(function.DSPFID) && PageAdapter.CurrencyManager.GetCurrentRecord(function.DSPFID) != null)
                {
                    //This is a data bound function;
                    if (!string.IsNullOrEmpty(function.EnableExpr))
                    {
                        return function.IsFunctionEnabledForRecord(PageAdapter.CurrencyManager.GetCurrentRecord(function.DSPFID));
                    }
                    else if (function.FunctionType == 1)
                    {
                        //Dynamic function, show if One record.
                        return true;
                    }
                    else if (function.FunctionType == 2)
                    {
                        // New (0) and Delete (2) are allowed only in edit mode, Search (1) always
                        // is, and any other special type falls through to enabled.
                        switch (function.SpecFunctionType)
                        {
                            case 0:
                                //New
                                return PageAdapter.EditMode;
                            case 1:
                                //Search 
                                return true;
                            case 2:
                                //Delete
                                return PageAdapter.EditMode;
                        }
                    }
                    return true;
                }
                else
                {
                    return true;
                }
            }
        }

        public override bool IsVisible
        {
            get
            {
                var function = this.PageAdapter.Form.Functions.Find((f) => f.PFPFID == this.DataItem.PFPFID);

                // The && binds tighter than ||, so a function that exists is visible when it is
                // available and visible for the current record, or when its FunctionType is not 0.
                if (function != null && (function.IsAvailable() && function.IsFunctionVisibleForRecord(PageAdapter.CurrencyManager.GetCurrentRecord(function.DSPFID))
                    || function.FunctionType != 0))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public ImageSource ImageSource
        {
            get
            {
                var function = this.PageAdapter.Form.Functions.Find((f) => f.PFPFID == this.DataItem.PFPFID);
                if (function != null && function.Icon != null)
                {
                    // The base64 icon is decoded into a fresh MemoryStream each time the image
                    // source asks for its stream, so every load gets an unread stream.
                    return ImageSource.FromStream(() =>
                    {
                        return new MemoryStream(System.Convert.FromBase64String(function.Icon));
                    });
                }
                return null;
            }
        }

        public string Caption
        {
            get
            {
                return this.DataItem.Caption;
            }
        }

        public override bool IsRequired
        {
            get
            {
                return false;
            }
        }

        public override async Task BeginEdit()
        {
            await base.BeginEdit();
            RaiseDataPropertiesChanged();
        }

        public override async Task EndEdit()
        {
            RaiseDataPropertiesChanged();
        }
    }

}
