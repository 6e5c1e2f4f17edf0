/*
 * Stand-in for the Revit API (this is not Revit): the exception thrown when a document is changed
 * with no transaction started.
 */
namespace Autodesk.Revit.Exceptions;

public class ModificationOutsideTransactionException : InvalidOperationException
{
    public ModificationOutsideTransactionException(string message) : base(message) { }
}
