/*
 * Empty class with no members or attributes; only its type identity is usable.
 */
namespace Jalrinix.StandardWork.Exec.Localization;

public class ExecResource
{
}
