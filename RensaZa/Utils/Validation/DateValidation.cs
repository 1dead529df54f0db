namespace RensaZa.Utils.Validation;

public enum DateValidation
{
    Future,
    FutureOrNow,
    Past,
    PastOrNow,
    Today
}
