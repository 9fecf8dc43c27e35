/*
 * Wraps a library IAutoFunction so it satisfies the plugin's IAutofunction. Every member forwards
 * to the wrapped object, and its ProgressChanged events are re-raised with the adapter as sender.
 */
using AutoFunctionLibrarySem.Interfaces;
using AutoFunctionLibrarySem.Interfaces.Settings;
using AutoFunctionLibrarySem.Interfaces.Types;
using Rendario.Common.Metadata;
using Plugin.SEM.Interfaces.Enums;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Plugin.SEM.Autofunctions
{
	[Serializable]
	[DataContract(IsReference = true)]
	public class AutofunctionAdapter : Plugin.SEM.Interfaces.IAutofunction
	{
		private IAutoFunction autofunction;

		public AutofunctionAdapter(IAutoFunction autofunction)
		{
			this.autofunction = autofunction;
			// A null implementation is rejected here, so the forwarding members below never need
			// null checks.
			if (autofunction != null)
			{
				autofunction.ProgressChanged += autofunctionLib_ProgressChanged;
			}
			else
			{
				throw new System.Exception("Adapter needs autofunction implementation that is not null!");
			}
		}

		private void autofunctionLib_ProgressChanged(object sender, ProgressEventArgs e)
		{
			OnProgressChanged(e);
		}

		public double Progress
		{
			get { return autofunction.Progress; }
			set { autofunction.Progress = value; }
		}

		public ISettings Settings
		{
			get { return autofunction.Settings; }
		}
		/// <summary>
		/// Subscribers are excluded from binary serialization; only the wrapped field is serialized
		/// with the adapter.
		/// </summary>
		[field: NonSerialized]
		public event EventHandler<ProgressEventArgs> ProgressChanged;

		public void Abort()
		{
			autofunction.Abort();
		}

		public void ResetSettings()
		{
			autofunction.ResetSettings();
		}

		public object GetResultData()
		{
			return autofunction.GetResultData();
		}

		public AutofunctionResult Start(int referenceDisplayIndex, IList<int> selectedDisplays, BeamType beamType, bool runsOnTileset)
		{
			// Only the reference display index reaches the library, and the other arguments are
			// ignored. The library's result is cast to the plugin enum by its numeric value.
			return (Interfaces.Enums.AutofunctionResult)autofunction.Start(referenceDisplayIndex);
		}

		private void OnProgressChanged(ProgressEventArgs e)
		{
			ProgressChanged?.Invoke(this, e);
		}
	}
}
