/*
 * Default is the zero value, so unset fields hold it rather than Bad or Good.
 */
namespace RenriNex.ViewModels;

public enum ProcessStepState
{
    Default, Bad, Good
}
