/*
 * Holds one instance each of four state objects, built once in the constructor and exposed through
 * read-only properties, and answers whether any of them reports a given sn as running.
 */
using CyroTo.Abstractions;

namespace CyroTo.Stroage
{
	public class StateStorageManager: IStateStorageManager
	{
		private readonly VNetAdpState vNetAdpState;
		private readonly VPortState vPortState1;
		private readonly VPortState vPortState2;
		private readonly VUsbState vUsbState;

		public StateStorageManager()
		{
			vNetAdpState = new VNetAdpState();
			vPortState1  = new VPortState();
			vPortState2  = new VPortState();
			vUsbState    = new VUsbState();
		}

		public VNetAdpState VNetAdpState => vNetAdpState;
		public VPortState VPortState1 => vPortState1;
		public VPortState VPortState2 => vPortState2;
		public VUsbState VUsbState => vUsbState;

		public bool CheckSnState(string sn)
		{
			// Short-circuit OR in field order: once one state reports sn running, the later states
			// are not queried.
			return vNetAdpState.CheckRunning(sn) || vPortState1.CheckRunning(sn) ||
				   vPortState2.CheckRunning(sn)  || vUsbState.CheckRunning(sn);
		}
	}
}
