/*
 * Defines a three-valued position marker; Default comes first, so it is the zero value an unset
 * field holds.
 */
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using RenriNex.Model;
using RenriNex.View;
using DentalShareServiceInterface;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using log4net;

namespace RenriNex.ViewModels;
public enum Position
{
    Default, Head, Tail
}
