/*
 * Serializable economy data: per-currency rewards for daily, win, loss and draw results, currency
 * balances, XP per outcome and forge per pilot level.
 */
using System;
using UnityEngine;

[Serializable] public class CurrencyReward
{
    public string Id;
    public string Name;
    public int Daily, Win, Loss, Draw;
}

[Serializable] public class CurrencyBalance
{
    public string Id;
    public int Amount;
}

[Serializable] public class EconomyConfig
{
    public CurrencyReward[] Currencies;
    public int WinXP = 50, LossXP = 10, DrawXP = 10;
    public int ForgePerPilotLevel = 5;
}
