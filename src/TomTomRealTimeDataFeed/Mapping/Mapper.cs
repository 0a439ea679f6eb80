/*
 * Maps a DataRow onto a TomTomMeasure. It reads the strt, fsnd, cdat, speed and reliability
 * columns and fills in defaults for null values.
 */
namespace Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Mapping
{
    using System;
    using System.Data;
    using Braroro.Elvovia.TC.Libs.Abstractions;
    using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
    using Braroro.Elvovia.TC.Libs.Mapping.AutoMapper;
    using Braroro.Elvovia.TC.Omnia.TomTomRealTimeDataFeed.Models;

    public class Mapper : MapperConfigBase
    {
        protected override void OnRegisterMappings()
        {
            CreateMap<DataRow, TomTomMeasure>()
                .ForMember(m => m.Strt, o => o.MapFrom(s => s["strt"]))
                .ForMember(m => m.Fsnd, o => o.MapFrom(s => s["fsnd"]))
                .ForMember(m => m.MeasureTime, o => o.MapFrom(s => DBNull.Value.Equals(s["cdat"]) ? Clock.Now : s["cdat"]))
                .ForMember(m => m.Speed, o => o.MapFrom(s => DBNull.Value.Equals(s["speed"]) ? -5 : s["speed"]))
                .ForMember(m => m.Reliability, o => o.MapFrom(s => DBNull.Value.Equals(s["reliability"]) ? 0 : s["reliability"]));
        }
    }
}
