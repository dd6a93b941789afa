/*
 * Holds the result of one network operation: code, return code, message, a Hashtable of data and
 * an actor id. Several constructors cover different field combinations, and each field has two or
 * three getters and setters that read or write the same value. Constructors other than the
 * parameterless one leave unset fields at their defaults: returnCode 0, message empty, actorId -1
 * and data null.
 */
using System.Collections;

public class OperationResponse2
{
	private byte code;
	private short returnCode;
	private string message = string.Empty;
	private Hashtable data;
	/// <summary>
	/// Stays -1 unless the (code, data, actorId) constructor or an actor setter changes it.
	/// </summary>
	private int actorId = -1;

	public OperationResponse2(byte code, short returnCode)
	{
		this.code = code;
		this.returnCode = returnCode;
	}

	public OperationResponse2(byte code, Hashtable data, int actorId)
	{
		this.code = code;
		this.data = data;
		this.actorId = actorId;
	}

	public OperationResponse2(byte code, short returnCode, string message)
	{
		this.code = code;
		this.returnCode = returnCode;
		this.message = message;
	}

	/// <summary>
	/// returnCode stays 0 here, so callers cannot tell this result apart from a zero return code.
	/// </summary>
	public OperationResponse2(byte code, Hashtable data)
	{
		this.code = code;
		this.data = data;
	}

	/// <summary>
	/// Only this constructor creates a Hashtable, so GetData never returns null after it unless a
	/// setter passes null.
	/// </summary>
	public OperationResponse2()
	{
		this.code = 0;
		this.returnCode = 0;
		this.message = string.Empty;
		this.data = new Hashtable();
		this.actorId = -1;
	}

	/// <summary>
	/// Data stays null after this constructor until set_Data or SetDataValue is called.
	/// </summary>
	public OperationResponse2(byte code)
	{
		this.code = code;
	}

	public string GetMessage()
	{
		return this.message;
	}

	public byte get_Code()
	{
		return this.code;
	}

	public void SetActorIdValue(int actorId)
	{
		this.actorId = actorId;
	}

	public short get_ReturnCode()
	{
		return this.returnCode;
	}

	public int get_ActorID()
	{
		return this.actorId;
	}

	public void set_Code(byte value)
	{
		this.code = value;
	}

	public Hashtable GetData()
	{
		return this.data;
	}

	public byte GetCode()
	{
		return this.code;
	}

	public void SetCodeValue(byte value)
	{
		this.code = value;
	}

	public void set_ReturnCode(short value)
	{
		this.returnCode = value;
	}

	public void set_ActorID(int value)
	{
		this.actorId = value;
	}

	public void set_Message(string value)
	{
		this.message = value;
	}

	public void SetMessageValue(string value)
	{
		this.message = value;
	}

	public Hashtable get_Data()
	{
		return this.data;
	}

	public void SetReturnCodeValue(short value)
	{
		this.returnCode = value;
	}

	public int GetActorId()
	{
		return this.actorId;
	}

	public short GetReturnCode()
	{
		return this.returnCode;
	}

	public void set_Data(Hashtable value)
	{
		this.data = value;
	}

	public void SetDataValue(Hashtable value)
	{
		this.data = value;
	}

	public string get_Message()
	{
		return this.message;
	}
}
