/*
 * Stand-in for the ASCOM platform's device interfaces (no package registry serves them here): the
 * telescope interface with every member that the driver forwards, the rate collection interfaces,
 * and the enumerations with the values that the driver names. Written from the driver's callers.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace ASCOM.DeviceInterface
{
    public enum AlignmentModes { algAltAz, algPolar, algGermanPolar }

    public enum DriveRates { driveSidereal, driveLunar, driveSolar, driveKing }

    public enum EquatorialCoordinateType { equOther, equTopocentric, equJ2000, equJ2050, equB1950 }

    public enum GuideDirections { guideNorth, guideSouth, guideEast, guideWest }

    public enum PierSide { pierUnknown = -1, pierEast = 0, pierWest = 1 }

    public enum TelescopeAxes { axisPrimary, axisSecondary, axisTertiary }

    /// <summary>
    /// One range of axis rates in degrees per second.
    /// </summary>
    [ComVisible(true)]
    [Guid("c98c95d4-8352-4331-9fb1-8037c6f9ca8c")]
    public interface IRate
    {
        double Maximum { get; set; }
        double Minimum { get; set; }
        void Dispose();
    }

    /// <summary>
    /// The rate ranges of one axis; the indexer counts from 1, as COM collections do.
    /// </summary>
    [ComVisible(true)]
    [Guid("a6ae73e1-687a-4035-8b26-97723a164d7e")]
    public interface IAxisRates : IEnumerable
    {
        int Count { get; }
        IRate this[int index] { get; }
        void Dispose();
    }

    /// <summary>
    /// The tracking rates a mount offers; the indexer counts from 1, as COM collections do.
    /// </summary>
    [ComVisible(true)]
    [Guid("744f5e10-07a6-4b7b-99ff-b8b0ae4f59b5")]
    public interface ITrackingRates : IEnumerable
    {
        int Count { get; }
        DriveRates this[int index] { get; }
        void Dispose();
    }

    /// <summary>
    /// Unlike the platform's ITelescopeV3, which declares a Dispose method, this stub's interface
    /// has no Dispose member, so a caller holding only this interface reaches disposal by casting
    /// the object to IDisposable, as the example program does at end of input.
    /// </summary>
    [ComVisible(true)]
    [Guid("24b05079-0fc9-4513-bf87-07894ae59076")]
    public interface ITelescopeV3
    {
        bool Connected { get; set; }
        string Description { get; }
        string DriverInfo { get; }
        string DriverVersion { get; }
        short InterfaceVersion { get; }
        string Name { get; }
        ArrayList SupportedActions { get; }
        void SetupDialog();
        string Action(string ActionName, string ActionParameters);
        void CommandBlind(string Command, bool Raw);
        bool CommandBool(string Command, bool Raw);
        string CommandString(string Command, bool Raw);

        AlignmentModes AlignmentMode { get; }
        double Altitude { get; }
        double ApertureArea { get; }
        double ApertureDiameter { get; }
        bool AtHome { get; }
        bool AtPark { get; }
        double Azimuth { get; }
        bool CanFindHome { get; }
        bool CanPark { get; }
        bool CanPulseGuide { get; }
        bool CanSetDeclinationRate { get; }
        bool CanSetGuideRates { get; }
        bool CanSetPark { get; }
        bool CanSetPierSide { get; }
        bool CanSetRightAscensionRate { get; }
        bool CanSetTracking { get; }
        bool CanSlew { get; }
        bool CanSlewAltAz { get; }
        bool CanSlewAltAzAsync { get; }
        bool CanSlewAsync { get; }
        bool CanSync { get; }
        bool CanSyncAltAz { get; }
        bool CanUnpark { get; }
        double Declination { get; }
        double DeclinationRate { get; set; }
        bool DoesRefraction { get; set; }
        EquatorialCoordinateType EquatorialSystem { get; }
        double FocalLength { get; }
        double GuideRateDeclination { get; set; }
        double GuideRateRightAscension { get; set; }
        bool IsPulseGuiding { get; }
        double RightAscension { get; }
        double RightAscensionRate { get; set; }
        PierSide SideOfPier { get; set; }
        double SiderealTime { get; }
        double SiteElevation { get; set; }
        double SiteLatitude { get; set; }
        double SiteLongitude { get; set; }
        bool Slewing { get; }
        short SlewSettleTime { get; set; }
        double TargetDeclination { get; set; }
        double TargetRightAscension { get; set; }
        bool Tracking { get; set; }
        DriveRates TrackingRate { get; set; }
        ITrackingRates TrackingRates { get; }
        DateTime UTCDate { get; set; }

        void AbortSlew();
        IAxisRates AxisRates(TelescopeAxes Axis);
        bool CanMoveAxis(TelescopeAxes Axis);
        PierSide DestinationSideOfPier(double RightAscension, double Declination);
        void FindHome();
        void MoveAxis(TelescopeAxes Axis, double Rate);
        void Park();
        void PulseGuide(GuideDirections Direction, int Duration);
        void SetPark();
        void SlewToAltAz(double Azimuth, double Altitude);
        void SlewToAltAzAsync(double Azimuth, double Altitude);
        void SlewToCoordinates(double RightAscension, double Declination);
        void SlewToCoordinatesAsync(double RightAscension, double Declination);
        void SlewToTarget();
        void SlewToTargetAsync();
        void SyncToAltAz(double Azimuth, double Altitude);
        void SyncToCoordinates(double RightAscension, double Declination);
        void SyncToTarget();
        void Unpark();
    }
}
