/*
 * An operation is either Running or finished as Succeeded or Failed.
 */
namespace RendaLia.Web.Services.Operations
{
    public enum OperationState
    {
        Running,
        Succeeded,
        Failed
    }
}
