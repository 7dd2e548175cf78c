/*
 * Lists the two kinds of input an ask dialog can request, String or Number.
 */
using System;

namespace Common
{
    public enum AskDialogType
    {
        String,
        Number
    }
}
