#!/usr/bin/env python3
"""Stand-in for the public-holiday web service behind WorkFreeDaysHttpClient, which can't be reached here; the
server's setting workFreeDays.serviceUrl points at it (e.g. "http://127.0.0.1:18096").

GET /Countries                                          the countries it knows: [{"countryCode", "name"}], by name
GET /Holidays?countryCode=SI&fromYear=2025&toYear=2026  that country's public holidays in those years, dated for
    each year from the rules below (fixed dates, days counted from Easter Sunday, the n-th or last weekday of a
    month): [{"date": "yyyy-MM-dd", "name"}], by date; 404 for an unknown country, 400 for a wrong year range.

    python3 stubs/public_holidays.py [--port 18096]

Serves on 127.0.0.1 (--port 0 takes a free port); its first line says where.
"""
import argparse
import calendar
import datetime
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

# rules: "MM-DD" a fixed date; "easter+N" N days after Easter Sunday; "MM:weekday:n" the n-th weekday (0 Monday) of
# a month, n = -1 the last one
COUNTRIES = {
    "SI": ("Slovenia", [
        ("01-01", "New Year's Day"), ("01-02", "New Year's Day"), ("02-08", "Prešeren Day"), ("easter+0", "Easter Sunday"),
        ("easter+1", "Easter Monday"), ("04-27", "Day of Uprising Against Occupation"), ("05-01", "May Day"),
        ("05-02", "May Day"), ("easter+49", "Whit Sunday"), ("06-25", "Statehood Day"), ("08-15", "Assumption Day"),
        ("10-31", "Reformation Day"), ("11-01", "Remembrance Day"), ("12-25", "Christmas Day"),
        ("12-26", "Independence and Unity Day")]),
    "DE": ("Germany", [
        ("01-01", "New Year's Day"), ("easter-2", "Good Friday"), ("easter+1", "Easter Monday"), ("05-01", "Labour Day"),
        ("easter+39", "Ascension Day"), ("easter+50", "Whit Monday"), ("10-03", "Day of German Unity"),
        ("12-25", "Christmas Day"), ("12-26", "St. Stephen's Day")]),
    "GB": ("United Kingdom", [
        ("01-01", "New Year's Day"), ("easter-2", "Good Friday"), ("easter+1", "Easter Monday"),
        ("05:0:1", "Early May Bank Holiday"), ("05:0:-1", "Spring Bank Holiday"), ("08:0:-1", "Summer Bank Holiday"),
        ("12-25", "Christmas Day"), ("12-26", "Boxing Day")]),
    "US": ("United States", [
        ("01-01", "New Year's Day"), ("01:0:3", "Martin Luther King, Jr. Day"), ("02:0:3", "Presidents' Day"),
        ("05:0:-1", "Memorial Day"), ("06-19", "Juneteenth"), ("07-04", "Independence Day"), ("09:0:1", "Labor Day"),
        ("10:0:2", "Columbus Day"), ("11-11", "Veterans Day"), ("11:3:4", "Thanksgiving Day"), ("12-25", "Christmas Day")]),
}


def easter_sunday(year):
    """The Gregorian Easter Sunday (the anonymous Gregorian algorithm)."""
    a, b, c = year % 19, year // 100, year % 100
    d, e = divmod(b, 4)
    g = (8 * b + 13) // 25
    h = (19 * a + b - d - g + 15) % 30
    i, k = divmod(c, 4)
    l = (32 + 2 * e + 2 * i - h - k) % 7
    m = (a + 11 * h + 19 * l) // 433
    month = (h + l - 7 * m + 90) // 25
    return datetime.date(year, month, (h + l - 7 * m + 33 * month + 19) % 32)


def date_of(rule, year):
    if rule.startswith("easter"):
        return easter_sunday(year) + datetime.timedelta(days=int(rule[6:]))
    if ":" in rule:
        month, weekday, n = (int(part) for part in rule.split(":"))
        days = [datetime.date(year, month, day) for day in range(1, calendar.monthrange(year, month)[1] + 1)]
        return [day for day in days if day.weekday() == weekday][n - 1 if n > 0 else n]
    month, day = rule.split("-")
    return datetime.date(year, int(month), int(day))


def holidays(country_code, from_year, to_year):
    days = [(date_of(rule, year), name) for year in range(from_year, to_year + 1) for rule, name in COUNTRIES[country_code][1]]
    return [{"date": day.isoformat(), "name": name} for day, name in sorted(days)]


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the public-holiday service.")
    parser.add_argument("--port", type=int, default=18096)
    args = parser.parse_args()

    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            url = urlsplit(self.path)
            query = {name: values[0] for name, values in parse_qs(url.query).items()}
            if url.path == "/Countries":
                countries = sorted(({"countryCode": code, "name": name} for code, (name, _) in COUNTRIES.items()), key=lambda c: c["name"])
                return self.answer(200, countries)
            if url.path != "/Holidays":
                return self.answer(404, "Not found")
            if query.get("countryCode") not in COUNTRIES:
                return self.answer(404, "Unknown country: %s" % query.get("countryCode"))
            try:
                from_year, to_year = int(query["fromYear"]), int(query["toYear"])
            except (KeyError, ValueError):
                return self.answer(400, "fromYear and toYear must be years")
            if not 1583 <= from_year <= to_year <= 9999:
                return self.answer(400, "Wrong year range: %s-%s" % (from_year, to_year))
            self.answer(200, holidays(query["countryCode"], from_year, to_year))

        def answer(self, status, value):
            body = json.dumps(value, ensure_ascii=False).encode()
            self.send_response(status)
            self.send_header("Content-Type", "application/json; charset=utf-8")
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def log_message(self, format, *values):
            sys.stderr.write("%s %s\n" % (self.log_date_time_string(), format % values))

    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print(f"Listening on http://127.0.0.1:{server.server_address[1]}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
