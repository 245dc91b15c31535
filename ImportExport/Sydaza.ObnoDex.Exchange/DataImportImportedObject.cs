/*
 * Holds one object being imported: its source XML element, its class, and the destination id, made
 * at construction by passing the element's Id attribute through the IdConverter. Object is left
 * unset by the constructor.
 */
using System;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using Sydaza.ObnoDex.Runtime;

namespace Sydaza.ObnoDex.Exchange {
	class DataImportImportedObject {
		public readonly XmlElement SourceNode;
		public readonly MetadataClass Class;
		public readonly DataId DestinationId;
		public DataObject Object;
		
		public DataImportImportedObject(IdConverter idConverter, XmlElement sourceNode, MetadataClass @class) {
			SourceNode = sourceNode;
			Class = @class;
			DestinationId = idConverter.ConvertId(new DataId(sourceNode.GetAttribute("Id")));
		}
	}
}
