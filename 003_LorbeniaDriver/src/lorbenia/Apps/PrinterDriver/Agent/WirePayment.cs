/*
 * Records one entry of a receipt's Payments list: its method and amount.
 */
namespace Lorbenia.Driver.Agent;

public sealed record WirePayment(string Method = "", long Amount = 0);
