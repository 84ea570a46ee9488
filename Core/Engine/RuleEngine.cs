using System;
using System.Collections.Generic;
using System.Linq;
using Core.Interfaces;
using System.Xml.Linq;
using System.IO;

namespace Core.Engine
{
    #region RuleGroups

    /// <summary>
    /// OrRule will do OR evaluation of each rule
    /// </summary>
    /// <typeparam name="T">Type Parameter</typeparam>
    class OrRule<T> : IRule<T>
    {
        /// <summary>
        /// Children are evaluated in the order added, and evaluation stops at the first true. An
        /// empty Or group is false.
        /// </summary>
        private readonly List<IRule<T>> rules = new List<IRule<T>>();

        /// <summary>
        /// Evaluate will do is OR operation of all the rules
        /// </summary>
        /// <param name="datasets">Data to be evaluated</param>
        /// <returns>true/false</returns>
        public bool Evaluate(IDictionary<string, T> datasets)
        {
            return rules.Any(rule => rule.Evaluate(datasets));
        }

        /// <summary>
        /// Adds a rule for the rule engine for evaluation
        /// </summary>
        /// <param name="rule">Rule to be added</param>
        public void AddRule(IRule<T> rule)
        {
            rules.Add(rule);
        }
    }

    /// <summary>
    /// AndRule will do and operation for the given set of input rules
    /// </summary>
    /// <typeparam name="T">Type Parameter</typeparam>
    class AndRule<T> : IRule<T>
    {
        private readonly List<IRule<T>> rules = new List<IRule<T>>();

        /// <summary>
        /// Evaluate will do is AND operation of all the rules
        /// </summary>
        /// <param name="datasets">Data to be evaluated</param>
        /// <returns>true/false</returns>
        public bool Evaluate(IDictionary<string, T> datasets)
        {
            // Stops at the first false. An empty And group is true, so a group whose children all
            // failed to parse matches every dataset.
            return rules.All(rule => rule.Evaluate(datasets));
        }

        /// <summary>
        /// Adds a rule for the rule engine for evaluation
        /// </summary>
        /// <param name="rule">Rule to be added</param>
        public void AddRule(IRule<T> rule)
        {
            rules.Add(rule);
        }
    }

    /// <summary>
    /// LeafRule is leaf node of the rule tree
    /// </summary>
    /// <typeparam name="T">Type Parameter</typeparam>
    class EqualValueRule<T> : IRule<T>
    {
        private readonly string name;
        private readonly T value;

        /// <summary>
        /// Constructor for LeafRule
        /// </summary>
        /// <param name="name">Attribute name</param>
        /// <param name="value">Attribute Value</param>
        public EqualValueRule(string name, T value)
        {
            this.name = name;
            this.value = value;
        }

        /// <summary>
        /// In this implementation AddRule is not required for leaf node
        /// </summary>
        /// <param name="rule"></param>
        public void AddRule(IRule<T> rule)
        {
        }

        /// <summary>
        /// Evaluate will checks whether leaf node attribute has the required values
        /// </summary>
        /// <param name="datasets">Data to be evaluated</param>
        /// <returns>Returns true/false</returns>
        public bool Evaluate(IDictionary<string, T> datasets)
        {
            // A missing key, or a null on either side, gives false. This holds for the Not
            // variants too, so they are not complements of their positive rules.
            if (!string.IsNullOrEmpty(name) && datasets != null && datasets.ContainsKey(this.name))
            {
                T attributevalue = datasets[this.name];
                // value came from Convert.ChangeType. Example: for T int, the text "5" becomes 5
                // and matches an attribute of 5.
                return value != null && attributevalue != null && attributevalue.Equals(this.value);
            }
            return false;
        }
    }

    /// <summary>
    /// NotEqualValue rule will check the leaf node value with the value and returns the true/false based inverese operation of given rule
    /// </summary>
    /// <typeparam name="T">Generic type parameter</typeparam>
    class NotEqualValueRule<T> : IRule<T>
    {
        private readonly string name;
        private readonly T value;

        /// <summary>
        /// Constructor for LeafRule
        /// </summary>
        /// <param name="name">Attribute name</param>
        /// <param name="value">Attribute Value</param>
        public NotEqualValueRule(string name, T value)
        {
            this.name = name;
            this.value = value;
        }

        /// <summary>
        /// In this implementation AddRule is not required for leaf node
        /// </summary>
        /// <param name="rule"></param>
        public void AddRule(IRule<T> rule)
        {
        }

        /// <summary>
        /// Evaluate will checks whether leaf node attribute not has the required value
        /// </summary>
        /// <param name="datasets">Data to be evaluated</param>
        /// <returns>Returns true if its not equal, false if it is equal</returns>
        public bool Evaluate(IDictionary<string, T> datasets)
        {
            if (!string.IsNullOrEmpty(name) && datasets != null && datasets.ContainsKey(this.name))
            {
                T attributevalue = datasets[this.name];
                // False when the attribute is missing or null, not true.
                return value != null && attributevalue != null && !attributevalue.Equals(this.value);
            }
            return false;
        }
    }

    /// <summary>
    /// LikeValueRule checks whether leaf node value is subset of the input
    /// </summary>
    /// <typeparam name="T">Generic type parameter</typeparam>
    class LikeValueRule<T> : IRule<T>
    {
        private readonly string name;
        private readonly string value;

        /// <summary>
        /// Constructor for LeafRule
        /// </summary>
        /// <param name="name">Attribute name</param>
        /// <param name="value">Attribute Value</param>
        public LikeValueRule(string name, string value)
        {
            this.name = name;
            this.value = value;
        }

        /// <summary>
        /// In this implementation AddRule is not required for leaf node
        /// </summary>
        /// <param name="rule"></param>
        public void AddRule(IRule<T> rule)
        {
        }

        /// <summary>
        /// Evaluate will checks whether leaf node attribute is subset of data
        /// </summary>
        /// <param name="datasets">Data to be evaluated</param>
        /// <returns>Returns true/false</returns>
        public bool Evaluate(IDictionary<string, T> datasets)
        {
            if (!string.IsNullOrEmpty(name) && datasets != null && datasets.ContainsKey(this.name))
            {
                T attributevalue = datasets[this.name];
                // Ordinal, case-sensitive substring test on ToString(). An empty value matches any
                // non-null attribute.
                return value != null && attributevalue != null && attributevalue.ToString().Contains(this.value);
            }
            return false;
        }
    }

    /// <summary>
    /// NotLikeValueRule will checks whether leaf node attribute is not subset of the attribute data
    /// </summary>
    /// <typeparam name="T">Generic type parameter</typeparam>
    class NotLikeValueRule<T> : IRule<T>
    {
        private readonly string name;
        private readonly string value;

        /// <summary>
        /// Constructor for LeafRule
        /// </summary>
        /// <param name="name">Attribute name</param>
        /// <param name="value">Attribute Value</param>
        public NotLikeValueRule(string name, string value)
        {
            this.name = name;
            this.value = value;
        }

        /// <summary>
        /// In this implementation AddRule is not required for leaf node
        /// </summary>
        /// <param name="rule"></param>
        public void AddRule(IRule<T> rule)
        {
        }

        /// <summary>
        /// Evaluate will checks whether leaf node attribute is not subset of data
        /// </summary>
        /// <param name="datasets">Data to be evaluated</param>
        /// <returns>Returns true/false</returns>
        public bool Evaluate(IDictionary<string, T> datasets)
        {
            if (!string.IsNullOrEmpty(name) && datasets != null && datasets.ContainsKey(this.name))
            {
                T attributevalue = datasets[this.name];
                // False when the attribute is missing or null, not true.
                return value != null && attributevalue != null && !attributevalue.ToString().Contains(this.value);
            }
            return false;
        }
    }

    /// <summary>
    /// InValuesRule will check whether attribute value is defined in input
    /// </summary>
    /// <typeparam name="T">Generic type parameter</typeparam>
    class InValuesRule<T> : IRule<T>
    {
        private readonly string name;
        private readonly string[] value;

        /// <summary>
        /// Constructor for LeafRule
        /// </summary>
        /// <param name="name">Attribute name</param>
        /// <param name="value">Attribute Value</param>
        public InValuesRule(string name, string[] value)
        {
            this.name = name;
            this.value = value;
        }

        /// <summary>
        /// In this implementation AddRule is not required for leaf node
        /// </summary>
        /// <param name="rule"></param>
        public void AddRule(IRule<T> rule)
        {
        }

        /// <summary>
        /// Evaluate will checks whether leaf node value is one of the values in LeafNode or not
        /// </summary>
        /// <param name="datasets">Data to be evaluated</param>
        /// <returns>Returns true/false</returns>
        public bool Evaluate(IDictionary<string, T> datasets)
        {
            if (!string.IsNullOrEmpty(this.name) && datasets != null && datasets.ContainsKey(this.name) && datasets[this.name] != null && value != null)
            {
                string strattributevalue = datasets[this.name].ToString();
                // Exact, case-sensitive match of the attribute's ToString() against each listed
                // string. Null entries never match.
                return value.Any(val => val != null && strattributevalue.Equals(val));
            }
            return false;
        }
    }

    /// <summary>
    /// NotInValuesRule will check whether attribute value is not defined in input
    /// </summary>
    /// <typeparam name="T">Generic type parameter</typeparam>
    class NotInValuesRule<T> : IRule<T>
    {
        private readonly string name;
        private readonly string[] value;

        /// <summary>
        /// Constructor for LeafRule
        /// </summary>
        /// <param name="name">Attribute name</param>
        /// <param name="value">Attribute Value</param>
        public NotInValuesRule(string name, string[] value)
        {
            this.name = name;
            this.value = value;
        }

        /// <summary>
        /// In this implementation AddRule is not required for leaf node
        /// </summary>
        /// <param name="rule"></param>
        public void AddRule(IRule<T> rule)
        {
        }

        /// <summary>
        /// Evaluate will checks whether leaf node value is one of the values in LeafNode or not
        /// </summary>
        /// <param name="datasets">Data to be evaluated</param>
        /// <returns>Returns true/false</returns>
        public bool Evaluate(IDictionary<string, T> datasets)
        {
            if (!string.IsNullOrEmpty(this.name) && datasets != null && datasets.ContainsKey(this.name) && datasets[this.name] != null && value != null)
            {
                string strattributevalue = datasets[this.name].ToString();
                // True when no listed string matches; false when the attribute is missing or null.
                return !value.Any(val => val != null && strattributevalue.Equals(val));
            }
            return false;
        }
    }

    #endregion

    /// <summary>
    /// RuleEngine will do any/select operation based on the rules contained in the Rulestree.
    /// 
    /// You will see that all the rules are in tree format and in rulenodes, there is a type attribute which defines the how to combine the given list of rules
    /// in the rulegroup, If type="Or", then it will evaluate fine if any of the rule in RuleGroup evaluates to true.
    /// Otherwise it will evaluate fine if all the rules in RuleGroup evaluates to true.
    /// </summary>
    /// <typeparam name="T">Type Parameter</typeparam>
    public class RuleEngine<T> : IRuleEngine<T>
    {
        /// <summary>
        /// Any returns whether any or all of the data set matches the rule
        /// </summary>
        /// <param name="datasets">Input data set to evalute</param>
        /// <returns>Returns true/false</returns>
        public bool Any(IEnumerable<Dictionary<string, T>> datasets)
        {
            // A null datasets argument throws. Null entries are skipped, and until SetRules
            // succeeds nothing matches.
            return datasets.Any(dataset => dataset != null && Run(dataset));
        }

        /// <summary>
        /// Select will return the part of the data set that matches with the rule
        /// </summary>
        /// <param name="datasets">Input data set to evalute</param>
        /// <returns>Return data that matches with the rule</returns>
        public IEnumerable<Dictionary<string, T>> Select(IEnumerable<Dictionary<string, T>> datasets)
        {
            // Deferred: rule and selectfields are read when the result is enumerated, so a
            // SetRules call in between changes the outcome.
            return datasets.Where(dataset => dataset != null && Run(dataset)).Select(result => // projection based on fields
            {
                // Selected fields missing from a dataset are left out of the projection rather
                // than added with a default.
                if (selectfields != null && selectfields.Count > 0)  // if only few fields are mentioned then projection happens as per selection fields
                {
                    Dictionary<string, T> projection = new Dictionary<string, T>();
                    foreach (var field in selectfields)
                    {
                        if (result.ContainsKey(field))
                        {
                            projection.Add(field, result[field]);
                        }
                    }
                    return projection;
                }
                // Without select fields, the input dictionary itself is returned, not a copy.
                return result;
            });
        }

        /// <summary>
        /// Rule on which Evaluation should be done
        /// </summary>
        private IRule<T> rule;
        /// <summary>
        /// Reset only when a Select root is loaded, so a later file without Select keeps the
        /// earlier fields.
        /// </summary>
        private List<string> selectfields = new List<string>();

        /// <summary>
        /// Set the rules for Rule Engine
        /// </summary>
        /// <param name="rulesconfigPath">Path of the xml configuration in XML format</param>
        public void SetRules(string rulesconfigPath)
        {
            // Throws on a missing file or malformed XML, leaving the previous rule in place.
            XElement xe = XElement.Load(rulesconfigPath);
            if (xe.Name.LocalName == "Select")   // If we use select, then file format will be select fields='' ... </Select>, we need to remove Select tag
            {
                selectfields.Clear(); // clears existng selection fields
                if (xe.Attribute("fields") != null && !string.IsNullOrEmpty(xe.Attribute("fields").Value))
                {
                    // Example: fields="a, b ,c" gives "a", "b", "c". The entry "a,,b" adds an
                    // empty field name.
                    selectfields.AddRange(xe.Attribute("fields").Value.Split(',').Select(field => field.Trim())); // Adds new selection fields
                }
                // Takes the first descendant in document order, i.e. the first child. Further
                // children of Select are ignored, and with none the rule becomes null.
                xe = xe.Descendants().FirstOrDefault();  // Remove select tag
            }
            rule = Fetch(xe);
        }

        /// <summary>
        /// Evaluates the rule on the given data
        /// </summary>
        /// <param name="datasets">Data to be evaluated</param>
        /// <returns>Returns true if rule is defined and data matches it</returns>
        private bool Run(Dictionary<string, T> datasets)
        {
            return rule != null && rule.Evaluate(datasets);
        }

        /// <summary>
        /// Fetch will create rule by parsing rule xml
        /// </summary>
        /// <param name="xelement">XElement from which rule to build</param>
        /// <returns>Returns rule</returns>
        private IRule<T> Fetch(XElement xelement)
        {
            if (xelement == null || xelement.Name == null || string.IsNullOrEmpty(xelement.Name.LocalName))
            {
                return null;
            }

            IRule<T> rule;

            // Make sure it is RuleGroup, we ignore case
            if (string.Compare(xelement.Name.LocalName, "RuleGroup", true) == 0)
            {
                // Create Operator Rule
                rule = (xelement.Attribute("type") != null && xelement.Attribute("type").Value != null && xelement.Attribute("type").Value.ToLower() == "or") ? (IRule<T>)new OrRule<T>() : new AndRule<T>();

                // Add all the rules recursively
                foreach (XElement element in xelement.Elements())
                {
                    IRule<T> childrule = Fetch(element);
                    // Unrecognised children are dropped without error, which removes an
                    // alternative from Or or a constraint from And.
                    if (childrule != null)
                    {
                        rule.AddRule(childrule);
                    }
                }
            }
            else
            {
                rule = GetLeafNode(xelement);
            }

            return rule;
        }

        /// <summary>
        /// Gets the leaf rule from XElement
        /// </summary>
        /// <param name="xelement">XML element contains rule definition </param>
        /// <returns>Returns leaf rule  if xml contains rule definition</returns>
        private IRule<T> GetLeafNode(XElement xelement)
        {
            // We ignore case and verify it is rule
            if (string.Compare(xelement.Name.LocalName, "Rule", true) == 0
                && xelement.Attribute("attribute") != null && !string.IsNullOrEmpty(xelement.Attribute("attribute").Value)
                && xelement.Attribute("condition") != null && !string.IsNullOrEmpty(xelement.Attribute("condition").Value))
            {
                // Lowercased before matching, so the two-word conditions need exactly one space,
                // as in "not equal".
                switch (xelement.Attribute("condition").Value.ToLower())
                {
                    case "equal":
                        // Convert.ChangeType throws when the element text does not convert to T,
                        // and the exception propagates out of SetRules.
                        return new EqualValueRule<T>(xelement.Attribute("attribute").Value, (T)Convert.ChangeType(xelement.Value, typeof(T)));
                    case "like":
                        return new LikeValueRule<T>(xelement.Attribute("attribute").Value, xelement.Value);
                    case "in":
                        // Values are not trimmed, unlike select fields. Example: "a, b" gives "a"
                        // and " b", and the second matches only an attribute with a leading space.
                        string[] inval = xelement.Value == null ? null : xelement.Value.Split(',');
                        return new InValuesRule<T>(xelement.Attribute("attribute").Value, inval);
                    case "not like":
                        return new NotLikeValueRule<T>(xelement.Attribute("attribute").Value, xelement.Value);
                    case "not equal":
                        return new NotEqualValueRule<T>(xelement.Attribute("attribute").Value, (T)Convert.ChangeType(xelement.Value, typeof(T)));
                    case "not in":
                        string[] notinval = xelement.Value == null ? null : xelement.Value.Split(',');
                        return new NotInValuesRule<T>(xelement.Attribute("attribute").Value, notinval);
                }
            }

            // An unknown condition, or a missing attribute or condition, gives null, which Fetch
            // drops.
            return null;
        }
    }
}
