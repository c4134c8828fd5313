/*
 * ShiftOperations.Judge's answer: rows shown, nothing recorded, or everything filtered out as
 * non-cash.
 */
namespace WeldeRia.Domain.Cash;

public enum ShiftOperationsEmptiness
{
    NotEmpty = 0,
    NothingHappened = 1,
    NothingInCash = 2,
}
