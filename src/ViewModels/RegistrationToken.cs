/*
 * Names three registration stages: requested, canceled and done. RegistrationRequested comes
 * first, so it is the zero value an unset variable holds.
 */
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using RenriNex.Model;
using DentalShareServiceInterface;
using RenriNex.Services;
using log4net;
using System.Windows.Controls;
using RenriNex.View;
using GalaSoft.MvvmLight.Ioc;


namespace RenriNex.ViewModels;

public enum RegistrationToken
{
    RegistrationRequested,
    RegistrationCanceled,
    RegistrationDone
}
