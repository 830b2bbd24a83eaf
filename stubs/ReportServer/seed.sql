-- The ReportServer catalog with three sample reports (RDL 2010), run by the stand-in on a fresh database.
CREATE TABLE dbo.Catalog (Path TEXT PRIMARY KEY, Content TEXT, Property TEXT, Parameter TEXT);
INSERT INTO dbo.Catalog VALUES ('/Sales/Orders',
'<Report xmlns="http://schemas.microsoft.com/sqlserver/reporting/2010/01/reportdefinition">
  <DataSources><DataSource Name="Sales"><DataSourceReference>/Data Sources/Sales</DataSourceReference></DataSource></DataSources>
  <DataSets><DataSet Name="Orders"><Query><DataSourceName>Sales</DataSourceName>
    <QueryParameters><QueryParameter Name="@Year"><Value>=Parameters!Year.Value</Value></QueryParameter></QueryParameters>
    <CommandText>SELECT * FROM Orders WHERE Year = @Year</CommandText></Query></DataSet></DataSets>
  <ReportParameters><ReportParameter Name="Year"><DataType>Integer</DataType><Prompt>Year</Prompt></ReportParameter></ReportParameters>
</Report>', '<Properties />',
'<Parameters><Parameter><Name>Year</Name><ValidValuesQueryBased>False</ValidValuesQueryBased><UsedInQuery>True</UsedInQuery></Parameter></Parameters>');
INSERT INTO dbo.Catalog VALUES ('/Sales/Customers',
'<Report xmlns="http://schemas.microsoft.com/sqlserver/reporting/2010/01/reportdefinition">
  <DataSources><DataSource Name="Sales"><DataSourceReference>/Data Sources/Sales</DataSourceReference></DataSource></DataSources>
  <DataSets>
    <DataSet Name="Regions"><Query><DataSourceName>Sales</DataSourceName><CommandText>SELECT Region FROM Regions</CommandText></Query></DataSet>
    <DataSet Name="Customers"><Query><DataSourceName>Sales</DataSourceName>
      <QueryParameters><QueryParameter Name="@Region"><Value>=Parameters!Region.Value</Value></QueryParameter></QueryParameters>
      <CommandText>SELECT * FROM Customers WHERE Region = @Region</CommandText></Query></DataSet>
  </DataSets>
  <ReportParameters><ReportParameter Name="Region"><DataType>String</DataType><Prompt>Region</Prompt>
    <ValidValues><DataSetReference><DataSetName>Regions</DataSetName><ValueField>Region</ValueField></DataSetReference></ValidValues>
  </ReportParameter></ReportParameters>
</Report>', '<Properties><RDCE>True</RDCE></Properties>',
'<Parameters><Parameter><Name>Region</Name><ValidValuesQueryBased>True</ValidValuesQueryBased><UsedInQuery>True</UsedInQuery></Parameter></Parameters>');
INSERT INTO dbo.Catalog VALUES ('/Sales/Summary',
'<Report xmlns="http://schemas.microsoft.com/sqlserver/reporting/2010/01/reportdefinition">
  <DataSources><DataSource Name="Sales"><DataSourceReference>/Data Sources/Sales</DataSourceReference></DataSource></DataSources>
  <DataSets><DataSet Name="Totals"><Query><DataSourceName>Sales</DataSourceName><CommandText>SELECT SUM(Amount) FROM Orders</CommandText></Query></DataSet></DataSets>
</Report>', '<Properties><RDCE>True</RDCE></Properties>', '<Parameters />');
