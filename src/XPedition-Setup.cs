using System;
using System.IO.Compression;
using System.Windows.Forms;
using System.Security.Cryptography;

internal sealed class AhResult
{
    public string Version, App, Task, TaskCommand, TaskError, FirstRun;
    public int Copied, Bad, Added;
    public bool KeptData, MovedOld, NeedKey, SavedKey, OtherAccount, PayloadKey;
}

internal sealed class AhRemoveResult
{
    public bool Any, Addon, Task, App, Key, Token;
    public string TaskCommand, TaskError;
}
