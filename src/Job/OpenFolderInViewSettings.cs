/*
 * Holds the single folder path for an OpenFolderInView step, under a TypeData root.
 */
using System;
using System.Xml.Serialization;

namespace Simple.Workflow.Job
{
    [XmlRoot("TypeData")]
    public class OpenFolderInViewSettings
    {
        [XmlElement("FolderPath")]
        public String FolderPath { get; set; } = String.Empty;
    }
}
