using System.Collections;

public partial class NEthereal {
	public void triggerClientEvent(int eventCode, Hashtable message) {
		if (this.Transport(eventCode, message)) return;
		this.DispatchClientEvent(eventCode, message);
	}
}
