/*
 * Holds the process-wide list of pressure sources read from the XML settings file, skipping
 * entries that fail to parse, and serves filtered views of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Collections.ObjectModel;
using Ixbelio.CommAsync;


namespace Ixbelio.Daq {
   public static class PressureSourcesInfo {
      public static ObservableCollection<PressureSourceInfo> Infos { get; private set; }

      public static void LoadInfos(string fileName) {
         // Each call creates a new collection, so anything bound to the previous instance keeps
         // the old list; if the file can't be loaded, the list stays empty.
         Infos = new ObservableCollection<PressureSourceInfo>();
         XDocument doc = null;
         try {
            doc = XDocument.Load(fileName);
         } catch (Exception) {
            return;
         }
         foreach (XElement e in doc.Root.Elements(PressureSourceInfo.HeadingXName)) {
            PressureSourceInfo info = PressureSourceInfo.FromXml(e);
            if (info != null) Infos.Add(info);
         }
      }

      /// <summary>
      /// The filters are lazy LINQ queries over Infos, so they reflect changes made before
      /// enumeration; calOnly drops CPG2500 sources.
      /// </summary>
      public static IEnumerable<PressureSourceInfo> GetPressureSourcesInfo(bool calOnly, bool includeManual) {
         IEnumerable<PressureSourceInfo> infos = Infos;
         if (calOnly) infos = infos.Where(i => !(i.Language == PressureSourceLanguage.CPG2500));
         if (!includeManual) infos = infos.Where(i => i.Interface != InterfaceType.Manual);
         return infos;
      }
   }
}
