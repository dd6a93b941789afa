/// <summary>
/// A paired pair of methods: Serialize writes to a DataWriter and Deserialize reads back from a
/// DataReader.
/// </summary>
public interface IBinarySerializable {
	void Serialize(DataWriter writer);
	void Deserialize(DataReader reader);
}
