// Stand-in for the wrapper package LightweightCharts.Blazor: hands ChartComponent's calls to the npm package
// lightweight-charts (its standalone build, loaded before this file as window.LightweightCharts).
window.lightweightChartsBlazor = (() => {
  const charts = new Map();
  let nextId = 1;

  // With timeInMilliseconds the chart is given Unix seconds (the fraction keeps the ms), so its tick marks
  // fall on real time steps; times going back to .NET or to the named formatters are ms again.
  const toChart = (c, t) => t / c.f;
  const fromChart = (c, t) => typeof t === 'number' ? Math.round(t * c.f) : t;

  // JsDelegate markers become the named global functions.
  function resolve(c, o) {
    for (const k in o) {
      const v = o[k];
      if (v && typeof v === 'object') {
        if (typeof v.__jsDelegate === 'string') {
          const fn = v.__jsDelegate.split('.').reduce((x, n) => x[n], window);
          o[k] = (t, ...rest) => fn(fromChart(c, t), ...rest);
        } else resolve(c, v);
      }
    }
    return o;
  }

  function options(c, json) {
    const o = JSON.parse(json);
    if ('timeInMilliseconds' in o) {
      c.f = o.timeInMilliseconds ? 1000 : 1;
      delete o.timeInMilliseconds;
    }
    return resolve(c, o);
  }

  // Items at a time not after the last kept one are merged: the same time replaces it, an earlier one is dropped.
  function merge(c, items, last) {
    const out = [];
    for (const it of items) {
      it.time = toChart(c, it.time);
      const prev = out.length ? out[out.length - 1].time : last;
      if (it.time > prev || (it.time === prev && !out.length)) out.push(it);
      else if (it.time === prev) out[out.length - 1] = it;
    }
    return out;
  }

  function flat(a) {
    const items = [];
    for (let i = 0; i + 1 < a.length; i += 2) items.push({ time: a[i], value: a[i + 1] });
    return items;
  }

  function set(c, sid, items) {
    const s = c.series.get(sid), data = merge(c, items, -Infinity);
    s.api.setData(data);
    s.last = data.length ? data[data.length - 1].time : -Infinity;
  }

  // update() replaces the last item at an equal time and adds one at a later time.
  function append(c, sid, items) {
    const s = c.series.get(sid);
    for (const it of merge(c, items, s.last)) {
      s.api.update(it);
      s.last = it.time;
    }
  }

  const iso = ms => new Date(ms).toISOString();   // UTC: yyyy-MM-ddTHH:mm:ss.fffZ
  const timeScale = id => charts.get(id).chart.timeScale();

  return {
    createChart(element, ref) {
      const c = { chart: LightweightCharts.createChart(element, {}), ref, f: 1, series: new Map(), ids: new Map(), listen: new Set() };
      const id = nextId++;
      charts.set(id, c);
      c.chart.subscribeCrosshairMove(p => {
        if (!c.listen.has('crosshair')) return;
        const ids = [], values = [];
        if (p.time !== undefined) {
          for (const [api, d] of p.seriesData) {
            const sid = c.ids.get(api);
            if (sid === undefined) continue;
            if ('value' in d) { ids.push(sid); values.push([d.value]); }
            else if ('open' in d) { ids.push(sid); values.push([d.open, d.high, d.low, d.close]); }
          }
        }
        ref.invokeMethodAsync('OnCrosshairMoved', p.time === undefined ? null : fromChart(c, p.time), ids, values).catch(() => {});
      });
      c.chart.timeScale().subscribeVisibleLogicalRangeChange(r => {
        if (c.listen.has('range'))
          ref.invokeMethodAsync('OnVisibleLogicalRangeChanged', r ? r.from : null, r ? r.to : null).catch(() => {});
      });
      return id;
    },
    listen: (id, kind) => { charts.get(id).listen.add(kind); },
    applyOptions(id, json) {
      const c = charts.get(id);
      c.chart.applyOptions(options(c, json));
    },
    addSeries(id, type, json, pane) {
      const c = charts.get(id), api = c.chart.addSeries(LightweightCharts[type + 'Series'], options(c, json), pane);
      const sid = nextId++;
      c.series.set(sid, { api, last: -Infinity });
      c.ids.set(api, sid);
      return sid;
    },
    removeSeries(id, sid) {
      const c = charts.get(id), s = c.series.get(sid);
      c.chart.removeSeries(s.api);
      c.series.delete(sid);
      c.ids.delete(s.api);
    },
    seriesApplyOptions(id, sid, json) {
      const c = charts.get(id);
      c.series.get(sid).api.applyOptions(options(c, json));
    },
    setData: (id, sid, json) => set(charts.get(id), sid, JSON.parse(json)),
    update: (id, sid, json) => append(charts.get(id), sid, [JSON.parse(json)]),
    setLineFlat: (id, sid, a) => set(charts.get(id), sid, flat(a)),
    appendLineFlat: (id, sid, a) => append(charts.get(id), sid, flat(a)),
    scrollToRealTime: id => timeScale(id).scrollToRealTime(),
    fitContent: id => timeScale(id).fitContent(),
    setVisibleLogicalRange: (id, r) => timeScale(id).setVisibleLogicalRange(r),
    getVisibleLogicalRange(id) {
      const r = timeScale(id).getVisibleLogicalRange();
      return r && { from: r.from, to: r.to };
    },
    remove(id) {
      charts.get(id)?.chart.remove();
      charts.delete(id);
    },
    // The crosshair label: yyyy-MM-dd HH:mm:ss, with .fff when the ms are not zero.
    msUtcTimeFormatter(ms) {
      const s = iso(ms);
      return s.slice(0, 10) + ' ' + s.slice(11, ms % 1000 ? 23 : 19);
    },
    // Tick marks: the date for a year, month or day mark; HH:mm, or HH:mm:ss(.fff) for a seconds mark.
    msTickMarkFormatter(ms, tickMarkType) {
      const s = iso(ms);
      return tickMarkType <= 2 ? s.slice(0, 10) : s.slice(11, tickMarkType === 3 ? 16 : ms % 1000 ? 23 : 19);
    },
  };
})();
