/*
 * Models a list of requests kept in a container field's text and reports how many are fulfilled.
 * MBSRequestList parses and writes the text as rows separated by '|', each row being "id;key" or
 * "id;key;value". A row counts as fulfilled when it has a value. MBWBlueDataContext builds its
 * message from that parse, and its read command replaces the text through a connector service.
 */
using System.Threading.Tasks;
using Xamarin.Forms;
using CorePCL;
using static CorePCL.ServiceLocator;
using static FENDANIA.Localization;
using FENDANIA.DataModel;
using System.Collections.Generic;
using System.Globalization;
using System;

namespace FENDANIA
{

    public class MBSRequestList: List<MBSRequestList.MBSRequest>
    {
        /// <summary>
        /// Rows that split into fewer than two parts are dropped, so empty text gives an empty
        /// list. Example: "a;k1;3|b;k2|junk" gives two requests, one of them fulfilled.
        /// </summary>
        public static MBSRequestList Parse(string text)
        {
            // value separator is |
            string [] values = text.Split('|');

            MBSRequestList result = new MBSRequestList();
            foreach (String value in values)
            {
                MBSRequest request = MBSRequest.Parse(value);
                if (request != null) result.Add(request);
            }
                        
            return result;
        }

		public int FulfilledCount
		{
            get
            {
                return this.FindAll(x => x.Value.HasValue).Count;
            }
        }

        public string Serialize()
        {
            return string.Join("|", ConvertAll(x => x.Serialize()));
        }

        public class MBSRequest
        {
            public string Id { get; private set; }
            public string Key { get; private set; }
            public double? Value { get; private set; }

            private MBSRequest(string id, string key, double? value)
            {
                this.Id = id;
                this.Key = key;
                this.Value = value;
            }

			/// <summary>
			/// Parts after the third are ignored, and an empty third part leaves Value null. A
			/// non-numeric value makes Double.Parse throw a FormatException.
			/// </summary>
			public static MBSRequest Parse(string row)
			{
                string[] values = row.Split(';');
                // id;key;value
                if (values.Length >= 3)
                {
                    String id = values[0];
                    String key = values[1];
                    double? value = !String.IsNullOrEmpty(values[2]) ? (double?)Double.Parse(values[2], CultureInfo.InvariantCulture) : null;
                    return new MBSRequest(id, key, value);
                }
                // id;key
				else if (values.Length == 2)
				{
					return new MBSRequest(values[0], values[1], null);
				}

				return null;
			}

            /// <summary>
            /// The value is written with the format {2:0}, as a whole number, so parsing "x;y;2.6"
            /// and serializing again gives "x;y;3".
            /// </summary>
            public string Serialize()
            {
                if (Value.HasValue)
                    return String.Format(CultureInfo.InvariantCulture, "{0};{1};{2:0}", Id, Key, Value.Value);
                else
                    return String.Format(CultureInfo.InvariantCulture, "{0};{1}", Id, Key);
            }
		}

	}
    
    public class MBWBlueDataContext : FieldViewDataContext<ContainerItem>
    {
        public MBWBlueDataContext(FormPageAdapter pageAdapter, ContainerItem dataItem) : base(pageAdapter, dataItem) { }

        /// <summary>
        /// Null text gives no message. Otherwise the localized message gets the fulfilled count and
        /// the total, e.g. 1 and 2 for "a;k1;3|b;k2".
        /// </summary>
        public string FulfilledMessage { get {
                if (Text == null) return null;
                MBSRequestList list = MBSRequestList.Parse(Text);

                return GetText("MBWBlueFulfilledMessage", list.FulfilledCount, list.Count);
            } }

		public override async Task RaiseDataPropertiesChanged()
		{
            await base.RaiseDataPropertiesChanged();
            RaisePropertyChanged(nameof(FulfilledMessage));
		}

		#region Commands
		public Command ReadCommand
        {
            get
            {
                // Replaces Text with what the connector returns for the current text. If no
                // connector is registered, it only raises the data properties.
                return new Command(async a =>
                {
                    IMBWBlueConnector connector = ServiceLocator.Instance.GetService<IMBWBlueConnector>();                    
                    
                    if (connector != null)
                    {
                        Text = await connector.Read(Text);
                    }
                    await RaiseDataPropertiesChanged();
                });
            }
        }
        #endregion

        /// <summary>
        /// Besides the base rules, the field is disabled while its text is null or empty.
        /// </summary>
        public override bool Enabled
        {
            get
            {
                return base.Enabled && !String.IsNullOrEmpty(Text);
            }
        }
    }
}
