// What the web part does, tried through the example site that ./run.sh test starts: http://127.0.0.1:8080/ and the
// Active Directory stand-in. A test that needs other settings writes its own page into web/ (ignored by git).
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Support.UI;
using Xunit;

public class TelvoZoTests
{
	const string Site = "http://127.0.0.1:8080/";
	/// <summary>
	/// Walks four folders up from the test build output to reach web/, so it expects the output
	/// folder to sit four levels below the folder that holds web/.
	/// </summary>
	static readonly string Web = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../web"));
	static readonly HttpClient Http = new HttpClient();

	/// <summary>
	/// The page name is appended to Site, so an empty name requests the site root.
	/// </summary>
	static Task<string> Get(string page) => Http.GetStringAsync(Site + page);

	// writes web/test-NAME.aspx: the example page with the given pairs of (old, new) text replaced, and its own cache
	static string Page(string name, params string[] changes)
	{
		// The cache file name is replaced first, so each test page reads and writes its own
		// test-NAME.xml and never the example page's cache.
		var aspx = File.ReadAllText(Path.Combine(Web, "Default.aspx")).Replace("LorlatroDirectory.xml", "test-" + name + ".xml");
		// Changes are read as (old, new) pairs in order, so the count must be even; each Replace
		// changes every occurrence, and a later pair matches text that earlier pairs have already
		// changed.
		for (int i = 0; i < changes.Length; i += 2) aspx = aspx.Replace(changes[i], changes[i + 1]);
		File.WriteAllText(Path.Combine(Web, "test-" + name + ".aspx"), aspx);
		// Removing the cache makes the first request fetch the directory; File.Delete does not
		// throw when the file is absent.
		File.Delete(Cache(name));
		return "test-" + name + ".aspx";
	}

	static string Cache(string name) => Path.Combine(Web, "TelvoZo", "test-" + name + ".xml");

	[Fact]
	public async Task FirstViewFetchesDirectoryAndShowsItsViews()
	{
		// Deleting the shared cache makes this request fetch the directory again and write a fresh
		// file.
		var cache = Path.Combine(Web, "TelvoZo", "LorlatroDirectory.xml");
		File.Delete(cache);
		var html = await Get("");

		var rows = System.Xml.Linq.XDocument.Load(cache).Descendants("LorlatroRow").ToList();
		Assert.Equal(new[] { "Иванов Иван Петрович", "Петрова Анна Сергеевна", "Сидоров Олег Викторович" },
			rows.Select(r => (string)r.Element("name")).OrderBy(n => n));
		// Every row keeps nine child elements, even where a value is empty: petrova's mobile is
		// written as an empty element, not left out.
		Assert.All(rows, r => Assert.Equal(9, r.Elements().Count()));
		Assert.Equal("", (string)rows.Single(r => (string)r.Element("sAMAccountName") == "petrova").Element("mobile"));

		Assert.Contains("<link rel=\"stylesheet\" type=\"text/css\" href=\"/TelvoZo/TelvoZo.css\"", html);
		foreach (var group in new[] { ">Бухгалтер</a>", ">Бухгалтерия</a>", ">Инженер</a>", ">Отдел связи</a>" })
			Assert.Contains(group, html);
		var sidorov = rows.Single(r => (string)r.Element("sAMAccountName") == "sidorov").Attribute("id").Value;
		// The row's id attribute is the first argument of InvokeMethod; &#39; is the HTML-encoded
		// apostrophe, and the second argument is empty.
		Assert.Contains("href=\"javascript:InvokeMethod(&#39;" + sidorov + "&#39;,&#39;&#39;)\">Сидоров Олег Викторович</a>", html);
		// One option is rendered per cached row, with the row id as its value.
		Assert.Equal(rows.Count, Regex.Matches(html, "<option ").Count);
		Assert.Contains("<option value=\"" + sidorov + "\">Сидоров Олег Викторович</option>", html);
		// The card rendered with the page is the one for the row with id 0.
		var first = (string)rows.Single(r => r.Attribute("id").Value == "0").Element("name");
		Assert.Matches("id=\"alxdinfo\"><div class=\"telvozoCard\">\\s*<h3>" + first, html);
		Assert.Contains("class=\"telvozoStatusbar\" colspan=\"3\">Updated at ", html);
	}

	[Fact]
	public async Task CallbackAnswersWithChosenContactsCard()
	{
		var html = await Get("");
		// Takes every hidden field (view state and the like) from the page, so the post is
		// accepted as a callback of that same page.
		var form = Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]+\" value=\"([^\"]*)\"")
			.ToDictionary(m => m.Groups[1].Value, m => System.Net.WebUtility.HtmlDecode(m.Groups[2].Value));
		form["__CALLBACKID"] = "TelvoZo1";
		// The callback argument is a row id; row 1 is petrova, so only her card comes back.
		form["__CALLBACKPARAM"] = "1";
		var card = await (await Http.PostAsync(Site + "Default.aspx", new FormUrlEncodedContent(form))).Content.ReadAsStringAsync();
		Assert.Contains("<h3>Петрова Анна Сергеевна</h3>", card);
		Assert.Contains("petrova@home.local", card);
		Assert.DoesNotContain("Иванов", card);
	}

	[Fact]
	public void SearchSelectsFirstMatchingContactAndShowsItsCard()
	{
		var options = new ChromeOptions { BinaryLocation = "/usr/bin/chromium" };
		options.AddArguments("--headless", "--no-sandbox", "--disable-gpu", "--disable-background-networking",
			"--disable-component-update", "--disable-sync", "--no-first-run");
		// Runs Chromium headless from fixed paths under /usr/bin.
		using var driver = new ChromeDriver(ChromeDriverService.CreateDefaultService("/usr/bin", "chromedriver"), options);
		driver.Navigate().GoToUrl(Site);
		driver.FindElement(By.Id("alxdsearchcontrol")).SendKeys("сидор");
		// The card arrives by callback after typing, so the test waits up to 20 seconds for it.
		new WebDriverWait(driver, TimeSpan.FromSeconds(20)).Until(d => d.FindElement(By.Id("alxdinfo")).Text.Contains("Сидоров"));
		Assert.Equal("Сидоров Олег Викторович", driver.FindElement(By.CssSelector("#alxdselectcontrol option:checked")).Text);
		Assert.Contains("Бухгалтерия", driver.FindElement(By.Id("alxdinfo")).Text);
	}

	[Theory]
	[InlineData("filter", "csslink=", "qryfilter=\"(title=*) \" csslink=", "Sorry, query filter contains a space\\. This is unacceptable\\.")]
	[InlineData("xsl", "LorlatroTreeView.xsl", "test-missing.xsl", "Sorry, \\S*/TelvoZo/test-missing\\.xsl not found\\.")]
	public async Task SettingsCheckShowsItsMessageInsteadOfThePart(string name, string old, string setting, string messagePattern)
	{
		// Each case breaks one setting on its own page; the part then shows only its message, and
		// the card container is missing.
		var html = await Get(Page("settings-" + name, old, setting));
		Assert.Matches("<span>" + messagePattern + "</span>", html);
		Assert.DoesNotContain("id=\"alxdinfo\"", html);
	}

	[Theory]
	[InlineData(10389, -48, "Иванов Иван Петрович")]
	[InlineData(10389, 0, "Старый Кэш")]
	[InlineData(10999, -48, "Старый Кэш")]
	[InlineData(10999, null, "<span>Query is failed with error message: ")]
	public async Task CacheIsFetchedAgainOnlyWhenOlderThanUpdateHours(int ldapPort, int? cacheAgeHours, string shown)
	{
		// Row 1: on port 10389 with a cache 48 hours old, the directory is fetched again and
		// Иванов is shown. Row 2: a fresh cache is kept. Rows 3 and 4 expect no answer on port
		// 10999: an old cache still shows, and with no cache the query error is shown.
		var page = Page("cache" + ldapPort, "localhost:10389", "localhost:" + ldapPort);
		if (cacheAgeHours != null)
			File.WriteAllText(Cache("cache" + ldapPort), "<TelvoZo Version=\"1.0\" DateTime=\"" + DateTime.UtcNow.AddHours(cacheAgeHours.Value).ToString("u") +
				"\"><LorlatroRows><LorlatroRow id=\"0\"><title>Архив</title><department>Архив</department><name>Старый Кэш</name></LorlatroRow></LorlatroRows></TelvoZo>");
		var html = await Get(page);
		Assert.Contains(shown, html);
		if (!shown.Contains("Старый")) Assert.DoesNotContain("Старый Кэш", html);
	}

	[Theory]
	[InlineData("Right2Left", "<td align=\"left\"><table class=\"telvozoWContact\">", "<td align=\"right\"><table class=\"telvozoWTree\">")]
	[InlineData("Top2Bottom", "<td align=\"center\"><table class=\"telvozoWTree\">", "<td align=\"center\"><table class=\"telvozoWContact\">")]
	public async Task OrientationPlacesTreeAndCard(string orient, string first, string second)
	{
		// Injects server code that sets cntorient in Page_Load and adds treeheight 120, so the
		// panel height can be checked.
		var html = await Get(Page(orient, "<body>", "<script runat=\"server\">void Page_Load(object s, EventArgs e) { TelvoZo1.cntorient = " +
			"global::TelvoZo.TelvoZo.contentorient." + orient + "; }</script><body>", "csslink=", "treeheight=\"120\" csslink="));
		// The first fragment must be found and must come before the second.
		Assert.InRange(html.IndexOf(first), 0, html.IndexOf(second));
		Assert.Contains("class=\"telvozoPanel\" style=\"height:120px;", html);
	}

	[Fact]
	public async Task TransformErrorShowsBelowStatusBar()
	{
		// A stylesheet that is not well-formed XML makes the transform for the drop-down list
		// fail.
		File.WriteAllText(Path.Combine(Web, "TelvoZo", "test-broken.xsl"), "<broken");
		var html = await Get(Page("broken", "LorlatroSelect.xsl", "test-broken.xsl"));
		// The error appears below the status bar, and the tree is still rendered.
		Assert.Matches("Updated at [^<]*</td>\\s*</tr><tr>\\s*<td colspan=\"3\">XSL transform for DropDownList is failed", html);
		Assert.Contains("Сидоров Олег Викторович</a>", html);
	}
}
