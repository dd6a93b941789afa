using System.Collections;

public partial class NEthereal {
	public void triggerClientEvent(int eventCode, Hashtable message) {
		this.DispatchClientEvent(eventCode, message);
	}
}
