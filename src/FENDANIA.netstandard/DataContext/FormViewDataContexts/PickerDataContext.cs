/*
 * Shows an Edit field as a picker over the comma-separated Values and DisplayValues of its field
 * definition, which the constructor reads once. Position 0 is a localized null entry, so picker
 * index i maps to values[i-1]. The text color comes from the item's FontColor list, at the
 * position of the text among the values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FENDANIA.DataModel;
using Xamarin.Forms;
using System.Threading.Tasks;

namespace FENDANIA
{
    public class PickerDataContext : FieldViewDataContext<Edit>
    {
        private String[] values;
        private String[] captions;
        
        public PickerDataContext(FormPageAdapter pageAdapter, Edit dataItem): base(pageAdapter, dataItem)
        {
            // Finds the field definition by DSPFID and field name in the form's data module;
            // values and captions are paired by position.
            var fieldDef = pageAdapter.Form.DataModule.Datasets.Find(d=>d.DSPFID == dataItem.DSPFID).Header.FieldDefs.Find(fd => fd.Name == dataItem.FieldName);
            values = fieldDef.Values.Split(',');
            captions = fieldDef.DisplayValues.Split(',');
        }

		public override async Task RaiseDataPropertiesChanged()
		{
            await base.RaiseDataPropertiesChanged();
            RaisePropertyChanged(nameof(SelectedIndex));
            RaisePropertyChanged(nameof(TextColor));
		}

        public List<string> Items
        {
            get
            {
                List<String> result = new List<string>();
                result.Add(Localization.GetText("NullPickerValue"));
                result.AddRange(captions);

                return result;
            }
        }

        public int SelectedIndex
        {
            get
            {
                // Example: values "A,B,C" with text "B" give index 2. Text not in the list gives
                // 0, the same as null.
                return this.Text == null ? 0:(this.values.ToList().IndexOf(this.Text) + 1);
            }
            // Index 0 clears Text, and index 2 stores values[1]. Both TextColor and SelectedIndex
            // are raised because each is derived from Text.
            set
            {
                if (value == 0)
                    this.Text = null;
                else
                    this.Text = this.values[value - 1];

                RaisePropertyChanged(nameof(TextColor));
                RaisePropertyChanged(nameof(SelectedIndex));
            }
        }

        public Color TextColor
        {
            get
            {
                // Example: FontColor "#f00,#0f0" with values "A,B" and text "B" gives #0f0.
                // Without FontColor, or with no color at the text's position, the result is
                // Color.Default.
                if (DataItem.FontColor == null)
                    return Color.Default;
                
                // expects a list of colors correspondning to values in the same order
                var colors = DataItem.FontColor.Split(',');
                
                // find value index and corresponding color
				var fieldValues = GetFieldDef().Values.Split(new string[] { "," }, StringSplitOptions.None);
                var index = fieldValues.ToList().IndexOf(Text);
                if (index != -1  && index < colors.Length)
                {
                    return Color.FromHex(colors[index]);
                }

                return Color.Default;
            }
        }
        public Command SelectIndexCommand
        {
            get
            {
                // The command parameter is cast straight to int and used as the picker index.
                return new Command(p => this.SelectedIndex = (int)p);
            }
        }
    }
}
