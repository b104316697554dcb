using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
namespace Autodesk.Revit.ApplicationServices
{
public partial class Application
{
    public string VersionNumber { get; internal set; }
    public string DefaultProjectTemplate { get; internal set; }
    public Autodesk.Revit.Creation.Application Create { get; internal set; }
    public string SharedParametersFilename { get; set; }
    public Document NewFamilyDocument(string template) { throw new NotImplementedException(); }
    public Document NewProjectDocument(string template) { throw new NotImplementedException(); }
    public Document NewProjectDocument(UnitSystem u) { throw new NotImplementedException(); }
    public Document OpenDocumentFile(string path) { throw new NotImplementedException(); }
    public DefinitionFile OpenSharedParameterFile() { throw new NotImplementedException(); }
}

}
