namespace WinSizeControl
{
}
