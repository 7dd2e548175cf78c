/*
 * Lists the two input kinds, String and Number, as values 0 and 1.
 */
namespace Brinovo;

public enum AskDialogType
{
    String = 0,
    Number = 1,
};
