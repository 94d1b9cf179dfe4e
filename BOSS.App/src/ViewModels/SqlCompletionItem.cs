using System.Windows;
using BOSS.App.Infrastructure;
using BOSS.Core.Models;
using Microsoft.Data.SqlClient;

namespace BOSS.App.ViewModels;

/// <summary>Un élément de complétion SQL.</summary>
public sealed record SqlCompletionItem(string InsertText, string Display, string Description, double Priority);
