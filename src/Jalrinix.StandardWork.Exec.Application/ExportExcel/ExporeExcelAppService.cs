/*
 * Declares an application service class with no state and no members beyond a parameterless
 * constructor.
 */
namespace Jalrinix.StandardWork.Exec.ExportExcel
{
    public class ExporeExcelAppService
    {
        public ExporeExcelAppService() { }
    }
}
