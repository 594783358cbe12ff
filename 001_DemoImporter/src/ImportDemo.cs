/*
 * Plain data record holding an employee's name, hire date and salary as public fields.
 */
using System;

namespace DemoImporter
{
    public class ImportDemo
    {
        public string EmployeeName;
        public DateTime HiredSince;
        public double Salary;
    }
}
