/*
 * Holds the adapter choice for one conversion direction, keeping the selected index in AdapterType
 * and exposing three labels for a selector.
 */
using System.Collections.Generic;
using Elysium.ApplicationBase;
using Elysium.SolrevioLite.Properties;

namespace Elysium.SolrevioLite.ViewModel.CadConfigurationViewModel
{
	public class AdapterTypeSelectionViewModel : ViewModelBase
	{
		private readonly bool _forWriter;

		public AdapterTypeSelectionViewModel(int adapterType, bool? isFwbAdapterDefault, bool forWriter)
		{
			AdapterType = adapterType;
			// A null flag leaves DefaultAdapterType at 0; true gives 2 and false gives 1.
			if(isFwbAdapterDefault != null)
			{
				if((bool)isFwbAdapterDefault)
				{
					DefaultAdapterType = 2;
				}
				else
				{
					DefaultAdapterType = 1;
				}
			}
			_forWriter = forWriter;
			// The first entry names the default adapter, so its wording follows the flag; null
			// picks the legacy wording.
			AdapterTypeList = new List<string>
			{
				isFwbAdapterDefault == true ? Resources.LabelUseDefaultNewAdapter : Resources.LabelUseDefaultLegacyAdapter,
				Resources.LabelUseLegacyAdapter,
				Resources.LabelUseNewAdapter,
			};
		}

		public bool ForWriter
		{
			get
			{
				return this._forWriter;
			}
		}

		public bool ForReader
		{
			get
			{
				return !this._forWriter;
			}
		}

		public string TypeLabel
		{
			get
			{
				// ForReader is the exact negation of ForWriter, so one of the two labels is
				// returned.
				if(this.ForWriter)
				{
					return "CAD2ENF";
				}
				else if(this.ForReader)
				{
					return "ENF2CAD";
				}
				else
				{
					return null;
				}
			}
		}

		public List<string> AdapterTypeList { get; private set; }
		public int AdapterType { get; set; }
		public int DefaultAdapterType { get; private set; }
	}
}
