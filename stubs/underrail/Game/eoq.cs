/*
 * Stand-in for the game's type eoq (not the real game): the game's readers of its data files:
 * XML (XmlSerializer), binary (a data contract in binary XML), compressed binary (the game's
 * CompressedSerializer) and data contract XML.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;
using Ouroboros.Common.Data;

public static class eoq
{
    public static T DeserializeFromXmlFile<T>(string filePath, Type[] extraTypes)
    {
        using (var file = File.OpenRead(filePath))
            return (T)new XmlSerializer(typeof(T), extraTypes).Deserialize(file);
    }

    public static T DeserializeFromBinaryFile<T>(string filePath, SerializationBinder binder, bool tryToRetrieveDataModelVersion)
    {
        using (var file = File.OpenRead(filePath))
        using (var reader = XmlDictionaryReader.CreateBinaryReader(file, XmlDictionaryReaderQuotas.Max))
            return (T)new DataContractSerializer(typeof(T)).ReadObject(reader);
    }

    public static T DeserializeFromBinaryFileCompressed<T>(string filePath, SerializationBinder binder, bool tryToRetrieveDataModelVersion)
    {
        return CompressedSerializer.DeserializeFromBinaryFileCompressed<T>(filePath, binder, tryToRetrieveDataModelVersion);
    }

    public static T DeserializeNetDataContractFromFile<T>(string filePath, SerializationBinder binder)
    {
        using (var file = File.OpenRead(filePath))
            return (T)new DataContractSerializer(typeof(T)).ReadObject(file);
    }
}
