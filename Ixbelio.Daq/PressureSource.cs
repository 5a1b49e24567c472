/*
 * Base for pressure-source drivers that talk to an instrument over a line-based serial or TCP
 * stream, chosen from the interface type in PressureSourceInfo. Subclasses implement the commands.
 * InitializeAsync caches the instrument's unit and pressure type by calling ReadUnit and then
 * ReadPressureType. CreatePressureSource picks the subclass, checking the manual interface first
 * and otherwise going by command language, and initializes the instance before returning it.
 * Dispose closes the stream when one exists.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.IO.Ports;
using System.Net.Sockets;
using Ixbelio.Measurement;
using Ixbelio.CommAsync;

namespace Ixbelio.Daq {
   public abstract class PressureSource : IDisposable{
      public PressureSource(PressureSourceInfo info, string eol) : this(info, eol, eol) {
      }
      
      /// <summary>
      /// Any interface other than serial or Ethernet leaves _stream null, which Dispose checks for.
      /// </summary>
      public PressureSource(PressureSourceInfo info, string sendEol, string receiveEol) {
         Info = info;
         if (Info.Interface == InterfaceType.Serial) {
            // A serial stream takes the send terminator in its constructor and the receive
            // terminator through ReceiveNewLine.
            _stream = new SerialLineStream(info.SerialPort, info.BaudRate, info.Parity, info.DataBits, info.StopBits, info.Handshake, sendEol, true) { ReceiveNewLine = receiveEol };

         } else if (Info.Interface == InterfaceType.Ethernet) {
            _stream = new TcpLineStream(info.IPAddress, info.Port, sendEol, receiveEol);
         } else {
            _stream = null;
         }
      }

      public PressureSourceInfo Info { get; private set; }

      public bool CanAbsolute { get; protected set; }
      public bool CanGauge { get; protected set; }

      protected LineStream _stream;
      protected PressureUnit _localUnit;

      protected PressureUnit _sourceUnit;
      protected PressureType _sourcePType;
      /// <summary>
      /// Each read awaits the instrument, so ReadUnit completes before ReadPressureType is issued.
      /// </summary>
      public virtual async Task InitializeAsync() {
         _sourceUnit = await ReadUnit();
         _sourcePType = await ReadPressureType();
      }
      
      public abstract Task<string> GetIdentity();

      public abstract Task SetPressure(Pressure pressure);

      public abstract Task Vent();

      public abstract Task MeasureMode();

      public abstract Task<Pressure> ReadBarometer();

      public abstract Task<Pressure> ReadPressure();

      public abstract Task<PressureUnit> ReadUnit();

      public abstract Task SetPressureType(PressureType pressureType);

      public abstract Task<List<Pressure>> ReadPressureRange();

      public abstract Task<PressureType> ReadPressureType();

      /// <summary>
      /// The default answer is null, giving no stability reading; subclasses may override it.
      /// </summary>
      public virtual Task<bool?> CheckStable() {
         return Task.FromResult<bool?>(null);
      }

      public void Dispose() {
         if (_stream != null) {
            _stream.Dispose();
         }
      }

      public static async Task<PressureSource> CreatePressureSource(PressureSourceInfo info) {
         // A manual interface takes precedence over the Language setting.
         if(info.Interface == InterfaceType.Manual){ 
            var source = new ManualPressureSource(info, "\r\n");
            await source.InitializeAsync();
            return source;
         }
         // CPC6000 sources use "\r\n" for both sending and receiving; the MS903x constructor takes
         // only the info.
         switch (info.Language) {
            case PressureSourceLanguage.CPC6000:
               var oldInstrument = new CPC600PressureSource(info, "\r\n");
               await oldInstrument.InitializeAsync();
               return oldInstrument;
            case PressureSourceLanguage.MS903x:
               var newInstrument = new MS903xPressureSource(info);
               await newInstrument.InitializeAsync();
               return newInstrument;
            default:
               throw new InvalidOperationException("Ethernet interface doesn't support manual language"); 
         }
      }
   }
}
