/*
 * Two enums for library stages and row outcomes; Welcome and None are zero, so they are the
 * defaults.
 */
namespace GameScan.App.ViewModels;

public enum LibraryState
{
    Welcome = 0,
    Scanning = 1,
    Results = 2,
}

public enum RowStatus
{
    None = 0,
    Success = 1,
    Error = 2,
}
