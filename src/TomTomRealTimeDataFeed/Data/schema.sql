-- The table read as TomTomRealTimeDataFeed:MeasureView: one live speed a PTV street and first node.
CREATE TABLE IF NOT EXISTS public.tomtom_rltm (
    strt integer NOT NULL,
    fsnd integer NOT NULL,
    cdat timestamp,
    speed double precision,
    reliability double precision
);
