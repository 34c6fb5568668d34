/*
 * Kinds of profit and loss period a report can cover.
 */
namespace velveLin.Data
{
    public enum ProfitAndLossType
    {
        Monthly,
        Weekly,
        CurrentMonth,
        CurrentWeek
    }
}
